using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MinoNia
{
    /// <summary>
    /// Turns what TorvevanProtocolScreenshot.Screenshot_Take returns into an image, and saves the
    /// last one turned as a .bmp file. The device sends its pixels row by row from the top left.
    /// </summary>
    abstract class Screenshot
    {
        protected BitmapSource frame;

        public abstract ImageSource ScreenshotConvert(byte[] raw);

        public void SaveBitmapTo(string path)
        {
            var encoder = new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frame));
            using (var stream = File.Create(path))
                encoder.Save(stream);
        }
    }

    /// <summary>
    /// 160x128 grey at 4 bits a pixel (10,240 bytes): two pixels a byte, the left one in the low
    /// nibble; 0 is black and 15 white.
    /// </summary>
    class Screenshot4bit160128 : Screenshot
    {
        public override ImageSource ScreenshotConvert(byte[] raw)
        {
            var pixels = new byte[160 * 128];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (byte)((raw[i / 2] >> (i % 2 * 4) & 0x0F) * 17);
            return frame = BitmapSource.Create(160, 128, 96, 96, PixelFormats.Gray8, null, pixels, 160);
        }
    }

    /// <summary>
    /// 240x135 RGB565 (64,800 bytes): each pixel a little-endian 16-bit word, red in the top five
    /// bits, which is WPF's Bgr565.
    /// </summary>
    class Screenshot16bit240135 : Screenshot
    {
        public override ImageSource ScreenshotConvert(byte[] raw)
        {
            return frame = BitmapSource.Create(240, 135, 96, 96, PixelFormats.Bgr565, null, raw, 240 * 2);
        }
    }
}
