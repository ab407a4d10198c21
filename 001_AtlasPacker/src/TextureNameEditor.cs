using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace AtlasPacker
{
    /// <summary>
    /// Picks one of the current atlas's output textures; the value is its index.
    /// </summary>
    public class TextureNameEditor : ITypeEditor
    {
        public FrameworkElement ResolveEditor(PropertyItem propertyItem)
        {
            var selector = new ComboBox { ItemsSource = AtlasPackerApp.project.Atlas.OutTextureNames };
            selector.SetBinding(ComboBox.SelectedIndexProperty, new Binding("Value") { Source = propertyItem, Mode = BindingMode.TwoWay });
            return selector;
        }
    }
}
