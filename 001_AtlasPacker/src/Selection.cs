/*
 * Keeps an ordered list of selected atlas units for one atlas. Units are added singly through Add,
 * or by rectangle through Select, which tests each unit's bounds against that rectangle. The
 * selectedObjects getter returns the internal list itself, so changes made through it change the
 * selection.
 */
using System.Collections.Generic;
using System.Windows;

namespace AtlasPacker
{
    class Selection
    {
        public List<AtlasUnit> selectedObjects
        {
            get { return selectedUnits; }
        }

        public bool IsEmpty
        {
            get { return selectedUnits.Count == 0; }
        }

        private List<AtlasUnit> selectedUnits = new List<AtlasUnit>();
        private AtlasUnit.Atlas atlas;

        public Selection(AtlasUnit.Atlas atlas)
        {
            this.atlas = atlas;
        }

        public void Clear()
        {
            selectedUnits.Clear();
        }

        public bool Contains(AtlasUnit item)
        {
            return selectedUnits.Contains(item);
        }

        public void Add(AtlasUnit item)
        {
            // Removing first means an already selected unit is moved to the end rather than listed
            // twice, so the list always ends with the latest addition.
            selectedUnits.Remove(item);
            selectedUnits.Add(item);
        }

        public void Select(Rect r)
        {
            // Adds to the existing selection without clearing it; entries touching or inside the
            // rectangle count, and Add keeps an entry that is already selected from being listed
            // twice.
            foreach (AtlasUnit item in atlas.Items)
            {
                Rect r1 = GetRect(item);
                if (r.IntersectsWith(r1) || r.Contains(r1))
                    Add(item);
            }
        }

        /// <summary>
        /// The unit's Position, Width and Height are used unscaled, so the rectangle given to
        /// Select must use the same units.
        /// </summary>
        private Rect GetRect(AtlasUnit item)
        {
            Vector2D point = item.Position;
            Size size = new Size(item.Width, item.Height);
            return new Rect((Point)point, size);
        }

        public void Remove(AtlasUnit unit)
        {
            selectedObjects.Remove(unit);
        }
    }
}
