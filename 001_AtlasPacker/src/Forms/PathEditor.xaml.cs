/*
 * A property grid editor for string path properties, returned by ResolveEditor as its own editing
 * control. ResolveEditor takes the filter from a PathFilterAttribute on the property and binds
 * Value to the property item's value. The binding is two-way unless the item is read-only.
 * Clicking the button calls OpenEditor, which does nothing here and is the override point for
 * derived editors that can use the filter.
 */
using System.Windows;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;
using System.Windows.Controls;
using System.Windows.Data;

using Xceed.Wpf.Toolkit.PropertyGrid;
namespace AtlasPacker.Forms
{
    /// <summary>
    /// Interaction logic for PathEditor.xaml
    /// </summary>
    public partial class PathEditor : UserControl, ITypeEditor
    {
        public PathEditor()
        {
            InitializeComponent();
        }

        public string Value
        {
            get { return (string)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// BindsTwoWayByDefault lets XAML bindings to Value write back without naming a mode.
        /// </summary>
        public static readonly DependencyProperty ValueProperty
            = DependencyProperty.Register("Value", typeof(string), typeof(PathEditor),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
       



        
        # region Implementation of ITypeEditor

        

        public FrameworkElement ResolveEditor(PropertyItem propertyItem)
        {
            
            foreach (var attribute in propertyItem.PropertyDescriptor.Attributes)
            {
                // An exact type check, so subclasses of the attribute are not matched; with no
                // match, filter keeps its earlier value, null at first.
                if(attribute.GetType() == typeof(PathFilterAttribute))
                {
                    PathFilterAttribute p = attribute as PathFilterAttribute;
                    filter = p.filtervalue;
                        
                }
            }
            var valueBinding = new Binding("Value")
            {
                Source = propertyItem,
                Mode = propertyItem.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay
            };
            // Binds this control's own Value, so edits flow to the property item and then to the
            // object in the grid.
            BindingOperations.SetBinding(this, ValueProperty, valueBinding);
            return this;
        }
        #endregion



        protected string filter;

        protected virtual void OpenEditor()
        {
        }

        private void ToggleButtonChrome_Click(object sender, RoutedEventArgs e)
        {
            OpenEditor();
        }
    }
}
