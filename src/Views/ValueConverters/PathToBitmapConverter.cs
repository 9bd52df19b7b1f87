/*
 * Loads an image from a file path for bindings, giving null when no file exists there so the
 * target shows no image.
 */
using System;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace Speckle.Manager.Views.ValueConverters
{
    public class PathToBitmapConverter : IValueConverter
    {
        public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            var iconString = (string) value;

            // File.Exists returns false for null or empty paths, so those also give null instead
            // of throwing.
            if(!File.Exists(iconString))
                return null;
            
            return new Bitmap( iconString );
        }

        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            throw new NotImplementedException();
        }
    }
}
