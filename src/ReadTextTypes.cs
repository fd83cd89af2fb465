using System.Drawing;
using System.Drawing.Drawing2D;

namespace psClick
{
    /// <summary>
    /// One recognised symbol. Location and size are in Output pixels; TypeSymbol tells how it was
    /// found: 0 single box, 1 merged with next, 2 split piece, 3 merged with the box above.
    /// </summary>
    public class Symbols
    {
        public char Symbol;
        public float Percent;
        public Point Location;
        public int Width;
        public int Height;
        public int TypeSymbol;
    }

    /// <summary>
    /// Black ('0') and white cell counts of one base glyph, in the order of the base.
    /// </summary>
    public class AllPixel
    {
        public int AllBlack;
        public int AllWhite;
    }

    /// <summary>
    /// One traced contour of a glyph image: its cut-out image, its path, its box and the box of
    /// the symbol it was taken from.
    /// </summary>
    public class CounturSymbol
    {
        public Bitmap ImageSymbol;
        public GraphicsPath GraphicsPathSymbol;
        public Rectangle RectangleSymbol;
        public Rectangle SymbolRect;
    }

    /// <summary>
    /// A candidate cut of one box into two symbols, with the score of each piece.
    /// </summary>
    public class SymbolSeparation
    {
        public float Ratio1;
        public float Ratio2;
        public char Symbol1;
        public char Symbol2;
        public Rectangle Rect1;
        public Rectangle Rect2;
    }

    /// <summary>
    /// The best base character for one piece of a cut, with its score in percent.
    /// </summary>
    public class RecognizeSymbolSeparation
    {
        public float Ratio;
        public char Symbol;
        public Rectangle Rect;
    }

    public static class Constants
    {
        /// <summary>
        /// Type codes of the glyph base, as stored in each record's type byte.
        /// </summary>
        public enum SymbolTypes
        {
            Rus = 0,
            En = 1,
            Num = 2,
            Other = 3
        }
    }
}
