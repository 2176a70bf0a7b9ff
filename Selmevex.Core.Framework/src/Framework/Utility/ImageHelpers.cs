using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Small bitmap operations used by queries and document pages.
    /// </summary>
    public static partial class ImageHelpers
    {
        /// <summary>
        /// Decodes an encoded image (PNG, JPEG, BMP...). The bytes are copied into the image, so
        /// the result does not depend on the array afterwards.
        /// </summary>
        public static Bitmap CreateImage(byte[] imageData)
        {
            using (var stream = new MemoryStream(imageData))
            using (Image decoded = Image.FromStream(stream))
            {
                return new Bitmap(decoded);
            }
        }

        /// <summary>
        /// A grey copy of the image using the luminance weights 0.299, 0.587 and 0.114; alpha is
        /// kept.
        /// </summary>
        public static Bitmap MakeGrayscale(Bitmap original)
        {
            var result = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppArgb);
            var matrix = new ColorMatrix(new[]
            {
                new[] { 0.299f, 0.299f, 0.299f, 0f, 0f },
                new[] { 0.587f, 0.587f, 0.587f, 0f, 0f },
                new[] { 0.114f, 0.114f, 0.114f, 0f, 0f },
                new[] { 0f, 0f, 0f, 1f, 0f },
                new[] { 0f, 0f, 0f, 0f, 1f }
            });
            using (var attributes = new ImageAttributes())
            using (Graphics graphics = Graphics.FromImage(result))
            {
                attributes.SetColorMatrix(matrix);
                graphics.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height),
                    0, 0, original.Width, original.Height, GraphicsUnit.Pixel, attributes);
            }

            return result;
        }

        /// <summary>
        /// A copy scaled to exactly width x height pixels in the given pixel format, drawn with
        /// high-quality bicubic filtering.
        /// </summary>
        public static Bitmap Resize(Bitmap original, int width, int height, PixelFormat pixelFormat)
        {
            var result = new Bitmap(width, height, pixelFormat);
            using (Graphics graphics = Graphics.FromImage(result))
            using (var attributes = new ImageAttributes())
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                // Tiling the edge pixels keeps the border from fading into transparency.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                graphics.DrawImage(original, new Rectangle(0, 0, width, height),
                    0, 0, original.Width, original.Height, GraphicsUnit.Pixel, attributes);
            }

            return result;
        }
    }
}
