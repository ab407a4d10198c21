using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace AtlasPacker
{
    /// <summary>
    /// Shows a unit's texture list in the property grid as one expandable row per texture, named
    /// by the texture. The list is the unit's own, not a copy.
    /// </summary>
    public class ListPropertyGridAdapter : CustomTypeDescriptor
    {
        public delegate void ElementChangedDelegate(object key, object value);

        /// <summary>
        /// Raised with the texture's index and the texture when one of its properties changes.
        /// </summary>
        public event ElementChangedDelegate OnElementChanged;

        private List<TextureInfo> list;

        public ListPropertyGridAdapter(List<TextureInfo> list)
        {
            this.list = list;
            list.ForEach(Watch);
        }

        public void Add(TextureInfo texture)
        {
            list.Add(texture);
            Watch(texture);
        }

        public override PropertyDescriptorCollection GetProperties()
        {
            // Entries can reach the list without Add, so each one shown is watched here too.
            list.ForEach(Watch);
            var properties = new PropertyDescriptorCollection(null);
            for (int i = 0; i < list.Count; i++)
            {
                properties.Add(new TexturePropertyDescriptor(list, i));
            }
            return properties;
        }

        private void Watch(TextureInfo texture)
        {
            texture.PropertyChanged -= Texture_PropertyChanged;
            texture.PropertyChanged += Texture_PropertyChanged;
        }

        private void Texture_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            int index = list.IndexOf((TextureInfo)sender);
            if (index >= 0)
                OnElementChanged?.Invoke(index, sender);
        }

        private class TexturePropertyDescriptor : PropertyDescriptor
        {
            private List<TextureInfo> list;
            private int index;

            public TexturePropertyDescriptor(List<TextureInfo> list, int index)
                : base(string.IsNullOrEmpty(list[index].Name) ? "#" + index : list[index].Name, new Attribute[] { new ExpandableObjectAttribute() })
            {
                this.list = list;
                this.index = index;
            }

            public override Type ComponentType { get => typeof(ListPropertyGridAdapter); }
            public override bool IsReadOnly { get => true; }
            public override Type PropertyType { get => typeof(TextureInfo); }
            public override bool CanResetValue(object component) { return false; }
            public override object GetValue(object component) { return list[index]; }
            public override void ResetValue(object component) { }
            public override void SetValue(object component, object value) { }
            public override bool ShouldSerializeValue(object component) { return false; }
        }
    }
}
