using System.Collections.Generic;
using System.ComponentModel;

namespace AtlasPacker
{
    /// <summary>
    /// What the property grid shows for several selected items: each value is read from the first
    /// item and written to all of them.
    /// </summary>
    public class SelectionProxy
    {
        private List<AtlasUnit> items;

        public SelectionProxy(List<AtlasUnit> items)
        {
            this.items = new List<AtlasUnit>(items);
        }

        [Category("Packing")]
        public int Padding { get => items[0].Padding; set => items.ForEach(item => item.Padding = value); }

        [Category("Packing")]
        public bool Locked { get => items[0].Locked; set => items.ForEach(item => item.Locked = value); }

        [Category("Transform")]
        [Editor(typeof(RotationEditor), typeof(RotationEditor))]
        public int Rotation { get => items[0].Rotation; set => items.ForEach(item => item.Rotation = value); }

        [Category("Size")]
        public int Width { get => items[0].Width; set => items.ForEach(item => item.Width = value); }

        [Category("Size")]
        public int Height { get => items[0].Height; set => items.ForEach(item => item.Height = value); }
    }
}
