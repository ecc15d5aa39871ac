/*
 * Holds the signed-in account's state as a property group whose values are read and written
 * through the base class's GetProperty and SetProperty, and which is stored by whatever
 * persistence provider the constructor receives. Every property's setter is private, so values
 * change only through Reset or through base-class code that uses the mapping attributes. The
 * nested ContentHolder, Icon and Pass types compare field by field. Their nested Converter classes
 * turn API data types into them, so Content and Passes can be filled from service data.
 */
using Ralmevik.Shared;
using RalmevikAPIDataTypes;
using PropertyProviders;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;

namespace BeltaLio
{
    public class CloakAccount : PropertyGroup
    {
        /// <summary>
        /// The persistence provider is passed straight to the base class; this class keeps no
        /// reference of its own.
        /// </summary>
        public CloakAccount(IPropertyPersistenceProvider PersistenceProvider) : base(PersistenceProvider) { }

        /// <summary>
        /// Only email, ID, content and passes are set here; the IsVerified, IsDisabled and
        /// EmailOptIn flags keep whatever values are already stored.
        /// </summary>
        public override void Reset()
        {
            Email = String.Empty;
            AccountID = String.Empty;
            // A fresh holder has all its strings null and its Icon null.
            Content = new ContentHolder();
            // The empty read-only list goes through the Passes setter, which copies it into a
            // plain List before storing.
            Passes = new List<Pass>().AsReadOnly();
        }

        [PropertyMapping("Email")]
        public string Email
        {
            get { return GetProperty<string>();  }
            private set { SetProperty(value); }
        }

        [PropertyMapping("AccountID")]
        public string AccountID
        {
            get { return GetProperty<string>(); }
            private set { SetProperty(value); }
        }

        [PropertyMapping("IsVerified")]
        public bool IsVerified
        {
            get { return GetProperty<bool>(); }
            private set { SetProperty(value); }
        }

        [PropertyMapping("IsDisabled")]
        public bool IsDisabled
        {
            get { return GetProperty<bool>(); }
            private set { SetProperty(value); }
        }


        /// <summary>
        /// Flag to indicate whether the user hast opted in to email updates
        /// </summary>
        [PropertyMapping("EmailOptIn")]
        public bool EmailOptIn
        {
            get { return GetProperty<bool>(); }
            private set { SetProperty(value); }
        }

        /// <summary>
        /// The converter attribute lets TypeDescriptor-based code turn an API Content object into a
        /// ContentHolder for this property.
        /// </summary>
        [PropertyMapping("Content")]
        [TypeConverter(typeof(ContentHolder.Converter))]
        public ContentHolder Content
        {
            get { return GetProperty<ContentHolder>(); }
            private set { SetProperty(value); }
        }

        /// <summary>
        /// Marked to be written as XML when stored in settings, because it is a class with several
        /// fields rather than a single string.
        /// </summary>
        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public class ContentHolder : IEquatable<ContentHolder>
        {
            public string Language { get; set; }
            public string Message { get; set; }
            public string Detail { get; set; }
            public Icon Icon { get; set; }

            /// <summary>
            /// Equal only when all three strings match ordinally and the icons are equal;
            /// object.Equals treats two null icons as equal and otherwise calls Icon.Equals. A null
            /// Other gives false.
            /// </summary>
            public bool Equals(ContentHolder Other)
            {
                return Other != null && Language == Other.Language && Message == Other.Message && Detail == Other.Detail && object.Equals(Icon, Other.Icon);
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as ContentHolder);
            }

            public override int GetHashCode()
            {
                // unchecked lets the multiply-and-add wrap around on overflow instead of throwing,
                // even in a checked build.
                unchecked
                {
                    int hash = 13;
                    hash = hash * 7 + Language?.GetHashCode() ?? 0;
                    hash = hash * 7 + Message?.GetHashCode() ?? 0;
                    hash = hash * 7 + Detail?.GetHashCode() ?? 0;
                    hash = hash * 7 + Icon?.GetHashCode() ?? 0;

                    return hash;
                }
            }

            public class Converter : TypeConverter
            {
                /// <summary>
                /// Claims support only for the exact API Content type; any other source type is
                /// left to the base TypeConverter.
                /// </summary>
                public override bool CanConvertFrom(ITypeDescriptorContext Context, Type SourceType)
                {
                    if (SourceType == typeof(RalmevikAPIDataTypes.Content))
                    {
                        return true;
                    }
                    return base.CanConvertFrom(Context, SourceType);
                }

                public override object ConvertFrom(ITypeDescriptorContext Context, System.Globalization.CultureInfo Culture, object Value)
                {
                    // Copies the fields one to one into a new holder, building a new Icon from the
                    // API object's nested icon.
                    if (Value is RalmevikAPIDataTypes.Content)
                    {
                        var Content = (RalmevikAPIDataTypes.Content)Value;
                        return new ContentHolder()
                        {
                            Language = Content.lang,
                            Message = Content.message,
                            Detail = Content.detail,
                            Icon = new Icon
                            {
                                Color = Content.icon.color,
                                Title = Content.icon.title,
                                Subtitle = Content.icon.subtitle
                            }
                        };
                    }
                    // Other inputs go to the base implementation, which throws
                    // NotSupportedException for a type it cannot convert.
                    return base.ConvertFrom(Context, Culture, Value);
                }
            }
        }

        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public class Icon : IEquatable<Icon>
        {
            public string Color { get; set; }
            public string Title { get; set; }
            public string Subtitle { get; set; }

            /// <summary>
            /// Equal only when colour, title and subtitle all match ordinally; a null other gives
            /// false.
            /// </summary>
            public bool Equals(Icon other)
            {
                return other != null && Color == other.Color && Title == other.Title && Subtitle == other.Subtitle;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as Icon);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 13;
                    hash = hash * 7 + Color?.GetHashCode() ?? 0;
                    hash = hash * 7 + Title?.GetHashCode() ?? 0;
                    hash = hash * 7 + Subtitle?.GetHashCode() ?? 0;

                    return hash;
                }
            }
        }

        public class Pass : IEquatable<Pass>
        {
            public string ProductID { get; set; }
            public int Days { get; set; }

            public bool Equals(Pass Other)
            {
                // Passes are equal when both the product ID and the day count match.
                return Other != null && ProductID == Other.ProductID && Days == Other.Days;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as Pass);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 13;
                    hash = hash * 7 + ProductID?.GetHashCode() ?? 0;
                    hash = hash * 7 + Days.GetHashCode();

                    return hash;
                }
            }

            /// <summary>
            /// Converts a whole API array into the read-only collection the Passes setter accepts,
            /// rather than one pass at a time.
            /// </summary>
            public class Converter : TypeConverter
            {

                public override bool CanConvertFrom(ITypeDescriptorContext Context, Type SourceType)
                {
                    if (SourceType == typeof(RalmevikAPIDataTypes.Pass[]))
                    {
                        return true;
                    }
                    return base.CanConvertFrom(Context, SourceType);
                }

                public override object ConvertFrom(ITypeDescriptorContext Context, System.Globalization.CultureInfo Culture, object Value)
                {
                    // Each API pass becomes one Pass in the same order; an empty array gives an
                    // empty collection, and a null value fails the type test and goes to the base.
                    if (Value is RalmevikAPIDataTypes.Pass[])
                    {
                        var Passes = new List<Pass>();
                        foreach (var Pass in (RalmevikAPIDataTypes.Pass[])Value)
                        {
                            Passes.Add(new Pass() { ProductID = Pass.product_id, Days = Pass.days });
                        }
                        return Passes.AsReadOnly();
                    }
                    return base.ConvertFrom(Context, Culture, Value);
                }
            }
        }

        /// <summary>
        /// Stored in the group as a mutable List&lt;Pass&gt; but exposed only through a read-only
        /// wrapper.
        /// </summary>
        [PropertyMapping("Passes")]
        [TypeConverter(typeof(Pass.Converter))]
        public ReadOnlyCollection<Pass> Passes
        {
            // Each read makes a new ReadOnlyCollection that wraps the stored list as a live view
            // rather than a copy.
            get { return GetProperty<List<Pass>>().AsReadOnly(); }
            private set
            {
                // Copies the incoming items into a new List, so the stored list never shares
                // storage with the caller's collection; a null value throws from the List
                // constructor.
                SetProperty(new List<Pass>(value));
            }
        }
    }
}
