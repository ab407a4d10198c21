/*
 * Builds the property-grid editor for a Point value: a TextBlock bound to the property item's
 * Value, shown as "W x H" text through AtlasPointUnitConverter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace AtlasPacker
{
    /// <summary>
    /// Shows a pixel size as read-only "W x H" text.
    /// </summary>
    public class PointPropertyEditor : ITypeEditor
    {
        public FrameworkElement ResolveEditor(PropertyItem propertyItem)
        {
            var text = new TextBlock();
            // One-way, since the converter's ConvertBack returns Binding.DoNothing and a TextBlock
            // has no input to send back.
            text.SetBinding(TextBlock.TextProperty, new Binding("Value") { Source = propertyItem, Mode = BindingMode.OneWay, Converter = new AtlasPointUnitConverter() });
            return text;
        }
    }
}
