using System.Drawing;
using System.Drawing.Imaging;

namespace psClick.Tests
{
    /// <summary>
    /// A small template of three colours, and white pictures with the template drawn at given places.
    /// </summary>
    static class Pictures
    {
        public static Bitmap Template(PixelFormat format, int width = 5, int height = 4)
        {
            var bitmap = new Bitmap(width, height, format);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    bitmap.SetPixel(x, y, (x + y) % 3 == 0 ? Color.Red : (x + y) % 3 == 1 ? Color.Blue : Color.Green);
            return bitmap;
        }

        public static Bitmap WithTemplates(PixelFormat format, int width, int height, params Point[] places)
        {
            var bitmap = new Bitmap(width, height, format);
            using (var g = Graphics.FromImage(bitmap))
            using (var template = Template(PixelFormat.Format32bppArgb))
            {
                g.Clear(Color.White);
                foreach (var place in places)
                    g.DrawImageUnscaled(template, place);
            }
            return bitmap;
        }

        public static Bitmap Filled(int width, int height, Color color, PixelFormat format = PixelFormat.Format32bppArgb)
        {
            var bitmap = new Bitmap(width, height, format);
            using (var g = Graphics.FromImage(bitmap))
                g.Clear(color);
            return bitmap;
        }
    }
}
