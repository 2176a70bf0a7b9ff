using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>Images for the user interface (WPF image sources).</summary>
    public static partial class ImageHelpers
    {
        /// <summary>The format images are passed to the user interface in.</summary>
        public static ImageFormat DefaultFormat
        {
            get { return ImageFormat.Png; }
        }

        /// <summary>A frozen WPF image of the bitmap, encoded in the given format.</summary>
        public static BitmapImage ConvertImageToBitmapImage(Bitmap image, ImageFormat format)
        {
            if (image == null)
            {
                return null;
            }

            using (var stream = new MemoryStream())
            {
                image.Save(stream, format ?? DefaultFormat);
                return CreateImageSource(stream.ToArray());
            }
        }

        /// <summary>A frozen WPF image of encoded image data (null for none).</summary>
        public static BitmapImage CreateImageSource(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0)
            {
                return null;
            }

            var bitmapImage = new BitmapImage();
            using (var stream = new MemoryStream(imageData))
            {
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = stream;
                bitmapImage.EndInit();
            }

            bitmapImage.Freeze();
            return bitmapImage;
        }
    }
}
