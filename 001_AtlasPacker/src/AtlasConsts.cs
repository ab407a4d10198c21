/*
 * Holds one shared float constant, surfaceTolerance, for the AtlasPacker namespace.
 */
using System.Windows.Markup;
using Point = System.Windows.Point;

namespace AtlasPacker
{
    public static class AtlasConsts
    {
        public const float surfaceTolerance = 0.0000000001f;
    }
}
