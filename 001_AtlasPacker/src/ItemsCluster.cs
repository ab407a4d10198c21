using System;
using System.Collections.Generic;
using System.Linq;

namespace AtlasPacker
{
    /// <summary>
    /// A group of items packed on a grid of its own. The atlas grid packs its Placeholder, sized
    /// to the group's bounding box, and then places each item at the placeholder's cell plus the
    /// item's cell inside the group.
    /// </summary>
    public class ItemsCluster
    {
        public List<AtlasUnit> items;
        public AtlasUnit Placeholder;
        private Grid grid = new Grid();

        public ItemsCluster(IList<AtlasUnit> items, int width, int height, AtlasUnit.Atlas atlas, SortMode sortMode, bool inverseSort, bool useUniformDistribution, SizeAlignMode sizeAlignMode, Action<string, float> callback = null)
        {
            this.items = new List<AtlasUnit>(items);

            if (sizeAlignMode != SizeAlignMode.Default && this.items.Count > 0)
            {
                var byArea = this.items.OrderBy(item => item.Width * item.Height);
                AtlasUnit model = sizeAlignMode == SizeAlignMode.MaxItem ? byArea.Last() : byArea.First();
                int modelWidth = model.Width, modelHeight = model.Height;
                foreach (AtlasUnit item in this.items)
                {
                    item.Width = modelWidth;
                    item.Height = modelHeight;
                }
            }

            if (!useUniformDistribution)
            {
                grid.Clear(width, height);
                grid.Pack(this.items, null, sortMode, inverseSort, callback);
            }
            else if (this.items.Count > 0)
            {
                // Equal cells, as wide and as high as the largest item, width cells to a row.
                var sorted = new List<AtlasUnit>(this.items);
                PackerUtility.SortItems(sorted, sortMode, inverseSort);
                int cellWidth = sorted.Max(item => item.Width);
                int cellHeight = sorted.Max(item => item.Height);
                grid.Clear(width * cellWidth, (sorted.Count + width - 1) / width * cellHeight);
                for (int i = 0; i < sorted.Count; i++)
                {
                    grid.Set(sorted[i], i % width * cellWidth, i / width * cellHeight);
                }
            }

            int right = 1, bottom = 1;
            foreach (AtlasUnit item in this.items)
            {
                Vector2D position = grid.GetPosition(item);
                if (position.X < 0)
                    continue;
                right = Math.Max(right, (int)position.X + item.Width);
                bottom = Math.Max(bottom, (int)position.Y + item.Height);
            }
            Placeholder = new AtlasUnit(atlas);
            Placeholder.Width = right;
            Placeholder.Height = bottom;
        }

        /// <summary>
        /// The item's cell inside the cluster.
        /// </summary>
        public Vector2D GetPosition(AtlasUnit item)
        {
            return grid.GetPosition(item);
        }
    }
}
