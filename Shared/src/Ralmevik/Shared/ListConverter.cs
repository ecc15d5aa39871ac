/*
 * Type converter that swaps between ObservableCollection<T> and ReadOnlyCollection<T>, returning a
 * new instance of the other type; other source types fall through to the base converter.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;

namespace Ralmevik.Shared
{
    public class ListConverter<T> : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext Context, Type SourceType)
        {
            if (SourceType == typeof(ObservableCollection<T>) || SourceType == typeof(ReadOnlyCollection<T>))
            {
                return true;
            }

            return base.CanConvertFrom(Context, SourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext Context, CultureInfo Culture, object Value)
        {
            if (Value is ReadOnlyCollection<T>)
            {
                // The ObservableCollection constructor copies the elements, so later changes to
                // the source are not reflected.
                return new ObservableCollection<T>((ReadOnlyCollection<T>)Value);
            }
            else if (Value is ObservableCollection<T>)
            {
                // ReadOnlyCollection wraps the given list rather than copying it, so later changes
                // to the observable collection show through.
                return new ReadOnlyCollection<T>((ObservableCollection<T>)Value);
            }
            else
            {
                return base.ConvertFrom(Context, Culture, Value);
            }
        }
    }
}
