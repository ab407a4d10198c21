/*
 * Enumerates three sort orders: by name, by size, and by both.
 */
using System.Windows;
using System.Windows.Markup;

namespace AtlasPacker
{
    public enum SortMode
    {
        SortByName,
        SortBySize,
        BySizeAndName
    }
}
