/*
 * Checks shared helpers. Either matches on whichever side is set, and ObjectPropertyMapper copies
 * values between unrelated classes by matching PropertyMapping keys, with paths on either side and
 * TypeConverter attributes. ListConverter's conversions between collection types and the list
 * comparison and printing extensions are checked too.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Ralmevik.Shared;
using Xunit;
#pragma warning disable CS0649 // mapped fields are set by reflection

namespace Tests
{
    public class SharedTests
    {
        [Fact]
        public void EitherMatchTakesTheSideThatIsSetAndRejectsNull()
        {
            // Implicit conversions from either side type build the Either.
            Either<string, int> Left = "a";
            Either<string, int> Right = 3;
            Assert.Equal("L:a", Left.Match(L => "L:" + L, R => "R:" + R));
            Assert.Equal("R:3", Right.Match(L => "L:" + L, R => "R:" + R));
            string Seen = null;
            // Only the delegate for the side that is set runs, shown by Seen ending as "R3".
            Right.Match(L => Seen = "L", R => Seen = "R" + R);
            Assert.Equal("R3", Seen);
            // Converting a null left value throws at the conversion itself.
            Assert.Throws<InvalidOperationException>(() => { Either<string, int> Null = (string)null; });
        }

        class Place { public string City; public Place Next; }
        /// <summary>
        /// Path "City" makes Home supply Home.City, and Count is published under both keys a and b.
        /// </summary>
        class Source
        {
            [PropertyMapping("name")] public string Name { get; set; } = "n";
            [PropertyMapping("home", Path: "City")] public Place Home = new Place { City = "Oslo", Next = new Place { City = "Rome" } };
            [PropertyMapping("a"), PropertyMapping("b")] public int Count = 5;
            [PropertyMapping("list")] public ObservableCollection<string> List = new ObservableCollection<string> { "x" };
        }
        /// <summary>
        /// MappedPath "Next.City" reads deeper into the Home object, and Unmatched has a key that
        /// no source member offers.
        /// </summary>
        class Target
        {
            [PropertyMapping("name")] public string Name { get; set; }
            [PropertyMapping("home")] public string City;
            [PropertyMapping("home", MappedPath: "Next.City")] public string NextCity;
            [PropertyMapping("a")] public int A;
            [PropertyMapping("b")] public int B;
            [PropertyMapping("list"), TypeConverter(typeof(ListConverter<string>))] public ReadOnlyCollection<string> List;
            [PropertyMapping("none")] public string Unmatched = "kept";
        }
        /// <summary>
        /// Maps the Place value to an int with no converter, which makes ConvertFrom throw
        /// InvalidCastException.
        /// </summary>
        class NoConverter { [PropertyMapping("home")] public int City; }

        [Fact]
        public void MapperFollowsNamesPathsAndConverters()
        {
            // Trace: City gets "Oslo" through the source Path, NextCity gets "Rome" through
            // Home.Next.City, and Count 5 fills both A and B.
            var T = ObjectPropertyMapper.ConvertFrom<Target>(new Source());
            Assert.Equal("n", T.Name);
            Assert.Equal("Oslo", T.City);
            Assert.Equal("Rome", T.NextCity);
            Assert.Equal(new[] { 5, 5 }, new[] { T.A, T.B });
            Assert.Equal(new[] { "x" }, T.List);
            // A target member with no matching key keeps its initial value.
            Assert.Equal("kept", T.Unmatched);
            Assert.Throws<InvalidCastException>(() => ObjectPropertyMapper.ConvertFrom<NoConverter>(new Source()));
        }

        [Fact]
        public void ListConverterCopiesReadOnlyAndWrapsObservable()
        {
            var Converter = new ListConverter<int>();
            var Observable = new ObservableCollection<int> { 1 };
            // The read-only result wraps the same list, so the later Add shows through it.
            var ReadOnly = (ReadOnlyCollection<int>)Converter.ConvertFrom(Observable);
            Observable.Add(2);
            Assert.Equal(new[] { 1, 2 }, ReadOnly);
            // The other direction copies, so adding 3 to Copy leaves ReadOnly at 1, 2.
            var Copy = (ObservableCollection<int>)Converter.ConvertFrom(ReadOnly);
            Copy.Add(3);
            Assert.Equal(new[] { 1, 2 }, ReadOnly);
            Assert.Equal(new[] { 1, 2, 3 }, Copy);
        }

        [Fact]
        public void ListsCompareByContentAndPrint()
        {
            // Order is ignored, but counts matter: [1] against [1, 1] is false.
            Assert.True(new List<int> { 1, 2 }.AreListsEquivalent(new List<int> { 2, 1 }));
            Assert.False(new List<int> { 1, 2 }.AreListsEquivalent(new List<int> { 1, 3 }));
            Assert.False(new List<int> { 1 }.AreListsEquivalent(new List<int> { 1, 1 }));
            Assert.Equal("1, 2", new List<int> { 1, 2 }.CollectionToString());
            // An empty list prints "[]", while items are joined with ", " and no brackets.
            Assert.Equal("[]", new List<int>().CollectionToString());
        }
    }
}
