/*
 * Maps an integer count to a boolean for bindings, so zero becomes false and any other value true.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Speckle.Manager.Views.ValueConverters
{
    public class EmptyFalseValueConverter : IValueConverter
    {
        public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            // The cast needs a boxed int; a null or another numeric type throws here.
            return (int) value == 0 ? false : true;
        }

        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            throw new NotSupportedException();
        }
    }
}
