// Stand-in for the property grid of the Extended WPF Toolkit (Xceed.Wpf.Toolkit), which no
// registry here serves. It holds only the members that AtlasPacker calls and does the grid's work
// plainly: one row per browsable property, [Editor] type editors, expandable objects, and the
// PropertyValueChanged event.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.PropertyGrid")]

namespace Xceed.Wpf.Toolkit.PropertyGrid.Editors
{
    public interface ITypeEditor
    {
        FrameworkElement ResolveEditor(PropertyItem propertyItem);
    }
}

namespace Xceed.Wpf.Toolkit.PropertyGrid.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ExpandableObjectAttribute : Attribute
    {
    }
}

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    public delegate void PropertyValueChangedEventHandler(object sender, PropertyValueChangedEventArgs e);

    public class PropertyValueChangedEventArgs : RoutedEventArgs
    {
        public PropertyValueChangedEventArgs(RoutedEvent routedEvent, object source, object oldValue, object newValue)
            : base(routedEvent, source)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; }
        public object NewValue { get; }
    }

    /// <summary>
    /// One row of the grid. Setting Value writes it to the object and raises PropertyValueChanged.
    /// </summary>
    public class PropertyItem : ContentControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(PropertyItem),
            new PropertyMetadata(null, OnValueChanged));

        private readonly object instance;
        private bool reading;

        internal PropertyItem(object instance, PropertyDescriptor descriptor)
        {
            this.instance = instance;
            PropertyDescriptor = descriptor;
            reading = true;
            Value = descriptor.GetValue(instance);
            reading = false;
        }

        public PropertyDescriptor PropertyDescriptor { get; }

        public bool IsReadOnly => PropertyDescriptor.IsReadOnly;

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var item = (PropertyItem)d;
            if (item.reading || item.IsReadOnly)
                return;
            item.PropertyDescriptor.SetValue(item.instance, e.NewValue);
            item.RaiseEvent(new PropertyValueChangedEventArgs(PropertyGrid.PropertyValueChangedEvent, item, e.OldValue, e.NewValue));
        }
    }

    public class PropertyGrid : ContentControl
    {
        public static readonly DependencyProperty SelectedObjectProperty = DependencyProperty.Register("SelectedObject", typeof(object), typeof(PropertyGrid),
            new PropertyMetadata(null, (d, e) => ((PropertyGrid)d).Update()));

        public static readonly RoutedEvent PropertyValueChangedEvent = EventManager.RegisterRoutedEvent("PropertyValueChanged", RoutingStrategy.Bubble,
            typeof(PropertyValueChangedEventHandler), typeof(PropertyGrid));

        private readonly List<Expander> expanders = new List<Expander>();

        public object SelectedObject
        {
            get { return GetValue(SelectedObjectProperty); }
            set { SetValue(SelectedObjectProperty, value); }
        }

        public event PropertyValueChangedEventHandler PropertyValueChanged
        {
            add { AddHandler(PropertyValueChangedEvent, value); }
            remove { RemoveHandler(PropertyValueChangedEvent, value); }
        }

        /// <summary>
        /// Rebuilds every row from the selected object's current values.
        /// </summary>
        public void Update()
        {
            expanders.Clear();
            Content = new ScrollViewer { Content = BuildRows(SelectedObject) };
        }

        public void ExpandAllProperties()
        {
            foreach (var expander in expanders)
            {
                expander.IsExpanded = true;
            }
        }

        private StackPanel BuildRows(object instance)
        {
            var panel = new StackPanel();
            if (instance == null)
                return panel;
            // Rows follow TypeDescriptor order in one flat list; the real toolkit grid groups
            // properties under category headers by default.
            foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(instance))
            {
                if (!descriptor.IsBrowsable)
                    continue;
                var item = new PropertyItem(instance, descriptor);
                if (descriptor.Attributes[typeof(ExpandableObjectAttribute)] != null)
                {
                    var expander = new Expander { Header = descriptor.DisplayName, Content = BuildRows(item.Value) };
                    expanders.Add(expander);
                    item.Content = expander;
                }
                else
                {
                    var row = new DockPanel();
                    var name = new TextBlock { Text = descriptor.DisplayName, Width = 130, Margin = new Thickness(2) };
                    DockPanel.SetDock(name, Dock.Left);
                    row.Children.Add(name);
                    row.Children.Add(CreateEditor(item));
                    item.Content = row;
                }
                panel.Children.Add(item);
            }
            return panel;
        }

        private static FrameworkElement CreateEditor(PropertyItem item)
        {
            var descriptor = item.PropertyDescriptor;
            var editorAttribute = (EditorAttribute)descriptor.Attributes[typeof(EditorAttribute)];
            Type editorType = editorAttribute == null ? null : Type.GetType(editorAttribute.EditorTypeName);
            if (editorType != null && typeof(ITypeEditor).IsAssignableFrom(editorType))
            {
                return ((ITypeEditor)Activator.CreateInstance(editorType)).ResolveEditor(item);
            }

            var binding = new Binding("Value") { Source = item, Mode = item.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay };
            FrameworkElement editor;
            if (item.IsReadOnly)
            {
                binding.Converter = new TypeConverterValueConverter(descriptor.Converter);
                editor = new TextBlock();
                editor.SetBinding(TextBlock.TextProperty, binding);
            }
            else if (descriptor.PropertyType == typeof(bool))
            {
                editor = new CheckBox();
                editor.SetBinding(CheckBox.IsCheckedProperty, binding);
            }
            else if (descriptor.PropertyType.IsEnum)
            {
                editor = new ComboBox { ItemsSource = Enum.GetValues(descriptor.PropertyType) };
                editor.SetBinding(ComboBox.SelectedItemProperty, binding);
            }
            else
            {
                // Every other writable type, numbers and colors included, gets a plain text box
                // that converts through the property's TypeConverter. The real toolkit gives such
                // types dedicated editors, such as numeric up-down controls and a color picker.
                binding.Converter = new TypeConverterValueConverter(descriptor.Converter);
                editor = new TextBox();
                editor.SetBinding(TextBox.TextProperty, binding);
            }
            editor.Margin = new Thickness(2);
            return editor;
        }

        /// <summary>
        /// Turns a value into text and back through the property's TypeConverter; text that does not
        /// convert leaves the value as it is.
        /// </summary>
        private class TypeConverterValueConverter : IValueConverter
        {
            private readonly TypeConverter converter;

            public TypeConverterValueConverter(TypeConverter converter)
            {
                this.converter = converter;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return converter.ConvertToString(null, culture, value);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                try
                {
                    return converter.ConvertFromString(null, culture, (string)value);
                }
                catch (Exception)
                {
                    return Binding.DoNothing;
                }
            }
        }
    }
}
