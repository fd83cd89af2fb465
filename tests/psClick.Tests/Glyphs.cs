using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Text;

namespace psClick.Tests
{
    /// <summary>
    /// Renders text black on white without anti-aliasing, and writes a glyph base of rendered
    /// characters in the record layout that LoadSymbolBase reads.
    /// </summary>
    static class Glyphs
    {
        static readonly Font Font = new Font("DejaVu Sans", 26, FontStyle.Regular, GraphicsUnit.Pixel);

        /// <summary>
        /// Lines of text split at '\n', 32 pixels apart, the first ink at about (12, 12).
        /// </summary>
        public static Bitmap Text(string text)
        {
            var lines = text.Split('\n');
            var bitmap = new Bitmap(20 + 20 * text.Length, 16 + 32 * lines.Length, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
                for (int i = 0; i < lines.Length; i++)
                    g.DrawString(lines[i], Font, Brushes.Black, 8, 6 + 32 * i);
            }
            return bitmap;
        }

        /// <summary>
        /// A character cropped to its ink, in pure black and white.
        /// </summary>
        public static Bitmap Glyph(char c)
        {
            using (var text = Text(c.ToString()))
            {
                int left = text.Width, top = text.Height, right = -1, bottom = -1;
                for (int y = 0; y < text.Height; y++)
                    for (int x = 0; x < text.Width; x++)
                        if (text.GetPixel(x, y).R < 128)
                        {
                            left = Math.Min(left, x); top = Math.Min(top, y);
                            right = Math.Max(right, x); bottom = Math.Max(bottom, y);
                        }
                var glyph = new Bitmap(right - left + 1, bottom - top + 1);
                for (int y = 0; y < glyph.Height; y++)
                    for (int x = 0; x < glyph.Width; x++)
                        glyph.SetPixel(x, y, text.GetPixel(left + x, top + y).R < 128 ? Color.Black : Color.White);
                return glyph;
            }
        }

        /// <summary>
        /// Writes a base of the rendered characters, and of the given extra glyph images, of one
        /// type code, and returns its path.
        /// </summary>
        public static string Base(string characters, int type = 2, Dictionary<char, Bitmap> extra = null)
        {
            var glyphs = new Dictionary<char, Bitmap>(extra ?? new Dictionary<char, Bitmap>());
            foreach (char c in characters)
                glyphs[c] = Glyph(c);
            var path = Path.GetTempFileName();
            using (var file = new FileStream(path, FileMode.Create))
                foreach (var glyph in glyphs)
                {
                    file.WriteByte((byte)type);
                    file.Write(BitConverter.GetBytes((int)glyph.Key), 0, 4);
                    file.Write(BitConverter.GetBytes(glyph.Value.Width / (float)glyph.Value.Height), 0, 4);
                    file.Write(Encoding.ASCII.GetBytes(ReadText.ImageToString(glyph.Value)), 0, 256);
                }
            return path;
        }
    }
}
