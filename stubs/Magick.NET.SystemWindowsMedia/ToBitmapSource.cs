// Stand-in for Magick.NET.SystemWindowsMedia, which no registry here serves: only the
// ToBitmapSource extension that AtlasPacker's TextureLoader calls.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageMagick
{
    public static class IMagickImageExtensions
    {
        /// <summary>
        /// The image's BGRA pixels as a Bgra32 BitmapSource at 96 dpi.
        /// </summary>
        public static BitmapSource ToBitmapSource(this IMagickImage<byte> image)
        {
            int width = (int)image.Width;
            int height = (int)image.Height;
            using (var pixels = image.GetPixels())
            {
                return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels.ToByteArray(PixelMapping.BGRA), width * 4);
            }
        }
    }
}
