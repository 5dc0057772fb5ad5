/*
 * Builds the browser's icon list from an embedded image strip. It picks the Browser20 resource
 * only at exactly 120 DPI on both axes and the Browser16 resource otherwise, so 144 DPI also gets
 * Browser16.
 */
namespace Reflector.Common
{
    using System.Drawing;
    using System.Resources;
    using System.Windows.Forms;
    using System.Windows.Media.Imaging;

    internal static class BrowserImages
    {
        private static Image LoadImageStrip()
        {
            using (System.Drawing.Graphics graphics = new Control().CreateGraphics())
            {
                if ((graphics.DpiX == 120f) && (graphics.DpiY == 120f))
                {
                    return new Bitmap(typeof(BrowserImages).Assembly.GetManifestResourceStream("Reflector.Browser20.png"));
                }
                return new Bitmap(typeof(BrowserImages).Assembly.GetManifestResourceStream("Reflector.Browser16.png"));
            }
        }

        public static ImageList CreateImageList()
        {
            ImageList images = new ImageList();
            // Icons are square, with a side equal to the strip height, so AddStrip cuts the strip
            // into width divided by height images. For example, a strip 16 high and 320 wide gives
            // 20 icons.
            images.ImageSize = new Size(LoadImageStrip().Height, LoadImageStrip().Height);
            images.Images.AddStrip(LoadImageStrip());
            images.ColorDepth = ColorDepth.Depth32Bit;
            // Pixels with RGB 0, 128, 0 are treated as transparent.
            images.TransparentColor = Color.FromArgb(0xff, 0x00, 0x80, 0x00);
            return images;
        }

        public static BitmapSource GetBitmapSource(int index)
        {
            return BitmapSourceConverter.ToBitmapSource(CreateImageList().Images[index]);
        }
    }
}
