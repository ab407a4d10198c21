namespace AtlasPacker
{
    /// <summary>
    /// A width and height whose ratio is kept while the size grows or shrinks in whole steps of
    /// the normalized ratio: 6x3 is 2:1 at scale 3.
    /// </summary>
    public class Aspect
    {
        public Aspect() : this(1, 1)
        {
        }

        public Aspect(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public Aspect(Aspect aspect) : this(aspect.Width, aspect.Height)
        {
        }

        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>
        /// The greatest common divisor of Width and Height.
        /// </summary>
        public int Scale
        {
            get
            {
                int a = Width, b = Height;
                while (b != 0)
                {
                    int rest = a % b;
                    a = b;
                    b = rest;
                }
                return a;
            }
        }

        public int NormalizedWidth { get => Width / Scale; }
        public int NormalizedHeight { get => Height / Scale; }

        /// <summary>
        /// Adds one normalized step to both sides: 6x3 becomes 8x4.
        /// </summary>
        public void Increase()
        {
            int stepWidth = NormalizedWidth, stepHeight = NormalizedHeight;
            Width += stepWidth;
            Height += stepHeight;
        }

        /// <summary>
        /// Takes one normalized step away while the scale is above 1, so the ratio never shrinks
        /// below its normalized size.
        /// </summary>
        public void Decrease()
        {
            if (Scale <= 1)
                return;
            int stepWidth = NormalizedWidth, stepHeight = NormalizedHeight;
            Width -= stepWidth;
            Height -= stepHeight;
        }
    }
}
