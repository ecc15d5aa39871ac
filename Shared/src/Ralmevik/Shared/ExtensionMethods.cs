/*
 * Formatting and comparison helpers for collections, added as extension methods: one joins
 * elements into comma-separated text and the other checks whether two non-generic lists hold the
 * same distinct values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Collections;

namespace Ralmevik.Shared
{
    public static class ExtensionMethods
    {
        // Overriding was leading to inconsistent behavior, created this method instead
        public static string CollectionToString<T>(this ICollection<T> Collection)
        {
            // An empty collection gives "[]"; otherwise elements are joined with ", ", so {1, 2,
            // 3} gives "1, 2, 3" with no brackets. A null element throws at ToString.
            if (Collection.Count > 0)
            {
                var Result = new StringBuilder();
                foreach (var i in Collection)
                {
                    if (Result.Length > 0)
                    {
                        Result.AppendFormat(", {0}", i.ToString());
                    }
                    else
                    {
                        Result.Append(i.ToString());
                    }
                }
                return Result.ToString();
            }
            else
            {
                return "[]";
            }
        }

        public static bool AreListsEquivalent(this IList First, IList Second)
        {
            if (First.Count != Second.Count) { return false; }
            var One = First.Cast<Object>();
            var Two = Second.Cast<Object>();
            // Except uses set semantics with default Equals, so duplicates are ignored: [1, 1, 2]
            // and [1, 2, 2] have equal counts and empty differences, so they count as equivalent.
            var OneTwo = One.Except(Two);
            var TwoOne = Two.Except(One);
            return !OneTwo.Any() && !TwoOne.Any() ;
        }
    }
}
