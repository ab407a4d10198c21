/*
 * Enumerates three size-alignment modes: Default, MaxItem and MinItem.
 */
using System.Windows;
using System.Windows.Markup;

namespace AtlasPacker
{
    public enum SizeAlignMode
    {
        Default,
        MaxItem,
        MinItem
    }
}
