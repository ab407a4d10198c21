/*
 * A mutable pair of floats with component-wise addition, exact equality and an explicit conversion
 * to a WPF Point.
 */
using System.Windows;

namespace AtlasPacker
{
    /// <summary>
    /// A position in grid units.
    /// </summary>
    public struct Vector2D
    {
        public float X;
        public float Y;

        public Vector2D(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2D operator +(Vector2D a, Vector2D b)
        {
            return new Vector2D(a.X + b.X, a.Y + b.Y);
        }

        public static bool operator ==(Vector2D a, Vector2D b)
        {
            // The floats are compared exactly, so two positions that differ only by rounding, say
            // 0.3 and 0.1 + 0.2, are unequal.
            return a.X == b.X && a.Y == b.Y;
        }

        public static bool operator !=(Vector2D a, Vector2D b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Vector2D && this == (Vector2D)obj;
        }

        public override int GetHashCode()
        {
            // Y's hash is scaled by 397 before the XOR so that (1, 2) and (2, 1) don't always
            // share a hash, as a plain XOR is symmetric.
            return X.GetHashCode() ^ (Y.GetHashCode() * 397);
        }

        public static explicit operator Point(Vector2D vector)
        {
            return new Point(vector.X, vector.Y);
        }
    }
}
