// Stands in for Magick.NET.SystemWindowsMedia: turns a Magick image (Q8) into a WPF BitmapSource
// from its pixels (BGRA, or BGR when the image has no alpha channel).
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageMagick
{
    public static class MagickImageExtensions
    {
        public static BitmapSource ToBitmapSource(this IMagickImage<byte> image)
        {
            int width = (int)image.Width;
            int height = (int)image.Height;
            bool alpha = image.HasAlpha;
            byte[] pixels;
            using (var collection = image.GetPixels())
            {
                pixels = collection.ToByteArray(alpha ? PixelMapping.BGRA : PixelMapping.BGR);
            }

            PixelFormat format = alpha ? PixelFormats.Bgra32 : PixelFormats.Bgr24;
            int stride = width * (alpha ? 4 : 3);
            BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, format, null, pixels, stride);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
