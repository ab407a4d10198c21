using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AtlasPacker
{
    /// <summary>
    /// Shows a Point of pixels as "W x H"; one-way.
    /// </summary>
    public class AtlasPointUnitConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var size = (Point)value;
            return size.X + " x " + size.Y;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
