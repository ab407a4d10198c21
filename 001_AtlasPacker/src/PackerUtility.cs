using System.Collections.Generic;

namespace AtlasPacker
{
    public static class PackerUtility
    {
        /// <summary>
        /// Sorts in place: by name, by area largest first, or by area and then name. Inverse
        /// reverses the result.
        /// </summary>
        public static void SortItems(List<AtlasUnit> items, SortMode sortMode, bool inverse)
        {
            switch (sortMode)
            {
                case SortMode.SortByName:
                    items.Sort((a, b) => string.CompareOrdinal(a.ObjectName, b.ObjectName));
                    break;
                case SortMode.SortBySize:
                    items.Sort((a, b) => Area(b).CompareTo(Area(a)));
                    break;
                case SortMode.BySizeAndName:
                    items.Sort((a, b) => Area(a) != Area(b) ? Area(b).CompareTo(Area(a)) : string.CompareOrdinal(a.ObjectName, b.ObjectName));
                    break;
            }
            if (inverse)
                items.Reverse();
        }

        private static int Area(AtlasUnit item)
        {
            return item.Width * item.Height;
        }
    }
}
