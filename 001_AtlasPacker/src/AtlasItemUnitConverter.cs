using System;
using System.Globalization;
using System.Windows.Data;
using AtlasPacker.Controls;

namespace AtlasPacker
{
    /// <summary>
    /// Turns an item's grid units into canvas pixels and back: pixels are units times the atlas's
    /// UnitSize times the view's Zoom, the scale that AtlasView.Select(Rect) divides by.
    /// </summary>
    public class AtlasItemUnitConverter : IValueConverter
    {
        private AtlasUnit.Atlas atlas;
        private AtlasUnitView view;

        public AtlasItemUnitConverter(AtlasUnit.Atlas atlas, AtlasUnitView view)
        {
            this.atlas = atlas;
            this.view = view;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ChangeType(System.Convert.ToDouble(value) * atlas.UnitSize * view.Zoom, targetType);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ChangeType(System.Convert.ToDouble(value) / (atlas.UnitSize * view.Zoom), targetType);
        }
    }
}
