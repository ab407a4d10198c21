/*
 * Packs rectangular atlas units into a growable grid, where each cell holds a reference to the
 * unit covering it and null marks a free cell. Cells are stored row-major in one list, so cell (x,
 * y) is at index y * width + x. When a unit cannot be placed, the grid grows through the aspect
 * and Resize, which keeps existing content anchored at the top-left. Pack swaps each cluster's
 * members for its placeholder, places everything, then expands each placeholder back into its
 * members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace AtlasPacker
{
    public class Grid
    {
        /// <summary>
        /// Always kept equal to the dimensions passed to the last Clear, because Clear sets both
        /// fields.
        /// </summary>
        private int width = 1, height = 1;
        private Aspect aspect = new Aspect();
        private int size = 1;
        /// <summary>
        /// Row-major cell list holding width * height entries; a unit spanning several cells is
        /// referenced from each of them.
        /// </summary>
        private List<AtlasUnit> cells = new List<AtlasUnit>();

        public int Width { get => width; }
        public int Height { get => height; }

        /// <summary>
        /// Copies the overlapping top-left region into a fresh grid. For example, going from 4x4 to
        /// 6x5 keeps rows 0 to 3 and columns 0 to 3, and the new cells start out null.
        /// </summary>
        private void Resize(int newWidth, int newHeight)
        {
            int oldHeight = height;
            int oldWidth = width;
            if (newWidth * newHeight < 0)
                return;
            List<AtlasUnit> oldCells = new List<AtlasUnit>(cells);
            // Clear also replaces aspect with new Aspect(newWidth, newHeight), so the aspect
            // always ends up matching the grid size.
            Clear(newWidth, newHeight);
            for (int y = 0; y < Math.Min(oldHeight, newHeight); y++)
            {
                for (int x = 0; x < Math.Min(oldWidth, newWidth); x++)
                {
                    if (y <= newHeight && x <= newWidth)
                    {
                        cells[y * newWidth + x] = oldCells[y * oldWidth + x];
                    }
                }
            }
            width = newWidth;
            height = newHeight;
        }

        internal void SetAspect(Aspect newAspect)
        {
            // Keeps the current scale and applies the new proportions. For example, a normalized
            // 2x1 aspect at scale 4 gives an 8x4 grid.
            aspect = new Aspect(newAspect.NormalizedWidth * aspect.Scale, newAspect.NormalizedHeight * aspect.Scale);
            Resize(aspect.Width, aspect.Height);
        }

        public void Clear(int aWidth, int aHeight)
        {
            cells = new List<AtlasUnit>();
            width = aWidth;
            height = aHeight;
            aspect = new Aspect(aWidth, aHeight);
            int count = width * height;
            // If the product is negative, the list stays empty.
            if (count >= 0)
                for (int i = 0; i < count; i++)
                    cells.Add(null);
        }

        /// <summary>
        /// Returns null both for a free cell and for coordinates off the grid, so callers cannot
        /// tell the two cases apart.
        /// </summary>
        public AtlasUnit Get(int X, int Y)
        {
            if (X < 0 || Y < 0)
                return null;
            if (X >= width || Y >= height)
                return null;
            int position = Y * width + X;
            return cells[position];
        }

        private void InitGrid()
        {
            Clear(aspect.Width, aspect.Height);
        }

        public void Pack(IList<AtlasUnit> items, IList<ItemsCluster> clusters, SortMode sortMode = SortMode.BySizeAndName, bool InverseSort = false, Action<string, float> callback = null)
        {
            // Works on a copy, so removing cluster members does not change the caller's list.
            List<AtlasUnit> localItems = items != null ? new List<AtlasUnit>(items) : new List<AtlasUnit>();

            //	grab clusters.
            if (clusters != null)
                foreach (ItemsCluster cluster in clusters)
                {
                    foreach (AtlasUnit unit in cluster.items)
                    {
                        localItems.Remove(unit);
                        // Clears any existing grid cells of the member so that it can be written
                        // again later at its position inside the cluster.
                        Remove(unit);	// remove items from grid.
                    }
                    localItems.Add(cluster.Placeholder);
                }

            bool isEmpty = true;
            foreach (AtlasUnit cell in cells)
            {
                if (cell != null)
                {
                    isEmpty = false;
                    break;
                }
            }
            // A grid with no occupied cells is reset to the normalized aspect size before packing
            // starts.
            if (isEmpty == true)
            {
                Clear(aspect.NormalizedWidth, aspect.NormalizedHeight);
            }

            PackerUtility.SortItems(localItems, sortMode, InverseSort);

            //	Do packing.
            float numItems = localItems.Count;
            // Each cluster is counted twice, once as its placeholder and once in the finishing
            // loop. numDone is post-incremented, so the first report is 0.
            if (clusters != null)
                numItems += clusters.Count;
            float numDone = 0;
            foreach (AtlasUnit curUnit in localItems)
            {
                while (Place(curUnit) == false)
                    IncreaseSize();
                if (callback != null)
                    callback("Processing items ", numDone++ / numItems);
            }

            //	Finish prepacked clusters.
            if (clusters != null)
                foreach (ItemsCluster cluster in clusters)
                {
                    Vector2D position = GetPosition(cluster.Placeholder);
                    Remove(cluster.Placeholder);
                    foreach (AtlasUnit curUnit in cluster.items)
                    {
                        Vector2D sourcePos = cluster.GetPosition(curUnit);
                        // Member offsets are stored relative to the cluster, so adding the
                        // placeholder's top-left corner gives the member's grid position.
                        sourcePos += position;
                        // Overwrite is on, because the members go into the area the placeholder
                        // just freed.
                        Set(curUnit, sourcePos.X, sourcePos.Y, true);
                    }
                    if (callback != null)
                        callback("Processing clusters ", numDone++ / numItems);
                }
            if (callback != null)
                callback("Done", 0f);
        }

        public bool Set(AtlasUnit item, float X, float Y)
        {
            return Set(item, X, Y, false);
        }

        /// <summary>
        /// The float coordinates are truncated to ints. Locked items, or calls with bOverwrite set,
        /// skip the free-cell check and replace whatever the target cells hold.
        /// </summary>
        private bool Set(AtlasUnit item, float X, float Y, bool bOverwrite = false)
        {
            int ix = (int)X;
            int iy = (int)Y;
            int ex = ix + item.Width;
            int ey = iy + item.Height;

            // The item's far edge may reach width or height exactly but must not go past it.
            if (ex > width)
                return false;
            if (ey > height)
                return false;

            if (ix >= width)
                return false;
            if (iy >= height)
                return false;

            //	Check if cells are free
            if (item.Locked == false && bOverwrite == false)
                for (int x = ix; x < ix + item.Width; x++)
                    for (int y = iy; y < iy + item.Height; y++)
                    {
                        int position = y * width + x;
                        if (cells[position] != null)
                            return false;
                    }

            for (int x = ix; x < ix + item.Width; x++)
                for (int y = iy; y < iy + item.Height; y++)
                    if (y >= 0 && x >= 0)
                    {
                        int position = y * width + x;
                        cells[position] = item;
                    }

            return true;
        }
        
        /// <summary>
        /// Clears every cell that holds item, which covers all cells of a multi-cell unit.
        /// </summary>
        internal void Remove(AtlasUnit item)
        {
            if (item == null)
                return;
            for (int x = 0; x < cells.Count; x++)
                if (cells[x] == item)
                    cells[x] = null;
        }

        internal bool Place(AtlasUnit item)
        {
            // Locked items are only tried at their own stored X and Y.
            if (item.Locked == true)
                return Set(item, item.X, item.Y);
            int x = 0;
            int y = 0;
            int minLength = item.Width * item.Height;
            // Stops once the linear index plus the item's area would exceed the cell count. For
            // example, with 16 cells and a 2x2 item, the scan ends after index 12.
            while (x + y * width + minLength <= cells.Count)
            {
                AtlasUnit cell_xy, cell_xw, cell_zw, cell_zy;
                cell_xy = Get(x, y);
                cell_xw = Get(x + item.Width - 1, y);
                cell_zw = Get(x + item.Width - 1, y + item.Height - 1);
                cell_zy = Get(x, y + item.Height - 1);
                // Checking the four corners is a quick filter. Corners off the grid read as null,
                // so Set still has to reject positions that go out of bounds or whose interior
                // cells are occupied.
                if ((cell_xw == null && cell_xy == null && cell_zw == null && cell_zy == null))
                {
                    if (Set(item, x, y) == false)
                    {
                        // After a failed Set, the scan skips the rest of the current row.
                        y++;
                        x = 0;
                    }
                    else
                        return true;
                }
                else
                {
                    x++;
                }
                if (x >= width)
                {
                    x = 0;
                    y++;
                }
            }
            return false;
        }

        public void IncreaseSize()
        {
            // Resize then rebuilds the cells at the new aspect size, keeping the top-left content.
            aspect.Increase();
            Resize(aspect.Width, aspect.Height);
        }

        public void DecreaseSize()
        {
            aspect.Decrease();
            Resize(aspect.Width, aspect.Height);

        }

        public void Fill(IList<AtlasUnit> items, int aspectWidth, int aspectHeight)
        {
            Clear(aspectWidth, aspectHeight);
            foreach (AtlasUnit item in items)
            {
                // Each item is written at its own stored position, overwriting other units, and
                // the grid grows until the item fits.
                while (Set(item, item.X, item.Y, true) == false)
                    IncreaseSize();
            }
        }

        public Vector2D GetPosition(AtlasUnit item)
        {
            if (item != null)
            {
                // Scans column by column, so for a rectangular unit the first match is its
                // top-left cell. If the item is not found, the result is (-1, -1).
                for (int x = 0; x < width; x++)
                    for (int y = 0; y < height; y++)
                        if (Get(x, y) == item)
                            return new Vector2D(x, y);
            }
            return new Vector2D(-1, -1);
        }

        public void Add(AtlasUnit item)
        {
            // Keeps growing the grid until the item fits. A locked item only fits once its fixed
            // position lies inside the grid.
            while (Place(item) == false)
            {
                IncreaseSize();
            }
        }
    }
}
