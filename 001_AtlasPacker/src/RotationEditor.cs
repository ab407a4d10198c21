/*
 * Offers a property-grid editor that limits a value to 0, 90, 180 or 270. It does this with a
 * combo box whose selected item is bound both ways to the row's Value, so a pick is written back
 * to the property.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace AtlasPacker
{
    /// <summary>
    /// Offers the four right-angle rotations.
    /// </summary>
    public class RotationEditor : ITypeEditor
    {
        public FrameworkElement ResolveEditor(PropertyItem propertyItem)
        {
            var selector = new ComboBox { ItemsSource = new[] { 0, 90, 180, 270 } };
            selector.SetBinding(ComboBox.SelectedItemProperty, new Binding("Value") { Source = propertyItem, Mode = BindingMode.TwoWay });
            return selector;
        }
    }
}
