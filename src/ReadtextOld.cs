/*
 * Turns a bitmap into recognised characters by template matching. Recognize first has BlackWhite
 * build an enlarged black-and-white copy of the image, kept in Output, and fill SymbolPos with one
 * box per character. It then has ImageToString shrink each box, or a box joined with the next, to
 * a 16x16 string. It scores that string against every enabled template from LoadSymbolBase.
 * SymbolsToString then joins the results into text with spaces and line breaks. Increase, Output,
 * SymbolPos and the Plus fields are static and shared by all calls, so BlackWhite must run before
 * any ImageToString call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;

namespace psClick
{
    /// <summary>
    /// All members are static, so every call works on the same scale factor, output image, box list
    /// and merged-box fields.
    /// </summary>
    public class Readtext
    {
        /// <summary>
        /// Scale factor between source pixels and the working image. It starts at 5 and is replaced
        /// by SmoothingLevel whenever smoothing is on; the new value stays for later calls.
        /// </summary>
        private static Int32 Increase = 5;
        /// <summary>
        /// Enlarged black-and-white image from the last Recognize call. ImageToString reads
        /// character cells from it.
        /// </summary>
        public static Bitmap Output;

        /// <summary>
        /// Character boxes in enlarged-image coordinates, ordered by text line top to bottom, then
        /// left to right. BlackWhite clears and refills it on each call.
        /// </summary>
        private static List<Rectangle> SymbolPos = new List<Rectangle>();
        /// <summary>
        /// Region picked by the last SymbolSize call, either one box or two boxes joined. Recognize
        /// reads PlusWidth and PlusHeight, and the position when it reports a joined pair.
        /// </summary>
        private static Int32 PlusPosX, PlusPosY, PlusWidth, PlusHeight;

        /// <summary>
        /// Recognize takes a parameter of the same name, which hides this field inside that method.
        /// </summary>
        public static List<BaseSymbolStruct> BaseSymbol = new List<BaseSymbolStruct>();

        /// <summary>
        /// One template record. LoadSymbolBase fills every field except DiffRatio.
        /// </summary>
        public struct BaseSymbolStruct
        {
            /// <summary>
            /// Compared with the Constants.SymbolTypes values to decide which templates Recognize
            /// uses.
            /// </summary>
            public Int32 TypeSymbol;
            public Char Symbol;
            /// <summary>
            /// Width divided by height of the template glyph. It is compared with each box's own
            /// width/height ratio.
            /// </summary>
            public Single Ratio;
            /// <summary>
            /// 256 characters, one per cell of a 16x16 grid in row order. A '0' marks a black cell,
            /// matching what ImageToString produces.
            /// </summary>
            public String Image;
            public PointF DiffRatio;
        }

        /// <summary>
        /// One recognised character, with position and size converted back to source-image pixels
        /// by dividing by Increase.
        /// </summary>
        public struct ResultList
        {
            public Char Symbol;
            /// <summary>
            /// Match score divided by 256. It is at most 1, reached when all 256 cells match and
            /// the aspect ratios are equal.
            /// </summary>
            public Single Percent;

            public Int32 PosX;
            public Int32 PosY;
            public Int32 Width;
            public Int32 Height;
        }

        /// <summary>
        /// A span of rows or columns. Begin is the first inked index; End is the first blank index
        /// after it, or the last index of the image.
        /// </summary>
        private class Line
        {
            public Int32 Begin;
            public Int32 End;
        }

        /// <summary>
        /// Reads template records one after another until a record's 4-byte symbol field can't be
        /// read in full. Each record is 1 type byte, a 4-byte integer character code, a 4-byte
        /// float ratio and 256 image bytes. At end of file ReadByte returns -1 and the next Read
        /// returns 0, which stops the loop.
        /// </summary>
        public static List<BaseSymbolStruct> LoadSymbolBase(String PathToBase)
        {
            List<BaseSymbolStruct> Base = new List<BaseSymbolStruct>();

            using (FileStream fs = new FileStream(PathToBase, FileMode.Open))
            {
                while (true)
                {
                    Int32 TypeS = fs.ReadByte();
                    Byte[] IntArrayS = new Byte[4];
                    Int32 sizeS = fs.Read(IntArrayS, 0, IntArrayS.Length);
                    // A short read here ends the list. The ratio and image reads that follow are
                    // not length-checked.
                    if (sizeS != 4) break;

                    Byte[] ByteArraySR = new Byte[4];
                    fs.Read(ByteArraySR, 0, ByteArraySR.Length);

                    Byte[] ByteArraySI = new Byte[16 * 16];
                    fs.Read(ByteArraySI, 0, ByteArraySI.Length);

                    // The 256 image bytes become the string that is compared cell by cell with the
                    // box strings.
                    Base.Add(new BaseSymbolStruct()
                    {
                        TypeSymbol = TypeS,
                        Symbol = Convert.ToChar(BitConverter.ToInt32(IntArrayS, 0)),
                        Ratio = System.BitConverter.ToSingle(ByteArraySR, 0),
                        Image = System.Text.Encoding.Default.GetString(ByteArraySI),
                    });
                }
            }

            return Base;
        }

        /// <summary>
        /// Binarises and segments the image, then picks the best template for each box. Where space
        /// detection is on, it also tries the box joined with its neighbour and can report that
        /// pair as one character. Settings must hold at least 29 values, read by position. Each
        /// Int32 flag is treated as on when it equals 1 or, for the Convert.ToBoolean ones, when it
        /// is nonzero.
        /// </summary>
        public static List<ResultList> Recognize(Bitmap img,
            Int32[] Settings, List<Color> ColorText, List<Color> ColorFon,
            List<BaseSymbolStruct> BaseSymbol)
        {
            // Indices 0 to 18 go straight to BlackWhite. Indices 19 to 22 choose which template
            // types take part.
            Int32 Filter = Settings[0];
            Int32 FilterR = Settings[1];
            Int32 FilterG = Settings[2];
            Int32 FilterB = Settings[3];
            Int32 Smoothing = Settings[4];
            Int32 SmoothingLevel = Settings[5];
            Int32 SmoothingGaus = Settings[6];
            Int32 SmoothingFilter = Settings[7];
            Int32 DeleteLineHorizontal = Settings[8];
            Int32 ValueDeleteLineHorizontal = Settings[9];
            Int32 DeleteLineVertical = Settings[10];
            Int32 ValueDeleteLineVertical = Settings[11];
            Int32 RemoveNoise1 = Settings[12];
            Int32 ValuRemoveNoise1 = Settings[13];
            Int32 RemoveNoise2 = Settings[14];
            Int32 ValueRemoveNoise2 = Settings[15];
            Int32 RemoveNoise3 = Settings[16];
            Int32 ValueRemoveNoise3 = Settings[17];
            Int32 Inversion = Settings[18];
            Int32 TypeRus = Settings[19];
            Int32 TypeEn = Settings[20];
            Int32 TypeNum = Settings[21];
            Int32 TypeOther = Settings[22];

            // Flags and tolerances for matching pixels against the text and background colour
            // lists inside BlackWhite.
            Int32 TextDeviation = Settings[23];
            Int32 FonDeviation = Settings[24];
            Int32 ValueTextDeviation = Settings[25];
            Int32 ValueFonDeviation = Settings[26];

            // Index 28 is a percentage. A joined pair must reach a normalised score of at least 1
            // minus that fraction.
            Int32 SpaceDetection = Settings[27];
            Int32 SpaceDetectionPercent = Settings[28];

            List<ResultList> Result = new List<ResultList>();

            // Also refills SymbolPos and may change Increase, so it must run before any box is
            // read.
            Output = BlackWhite(img, Filter, FilterR, FilterG, FilterB,
                                Smoothing, SmoothingLevel, SmoothingGaus, SmoothingFilter,
                                DeleteLineHorizontal, ValueDeleteLineHorizontal,
                                DeleteLineVertical, ValueDeleteLineVertical,
                                RemoveNoise1, ValuRemoveNoise1, RemoveNoise2, ValueRemoveNoise2, RemoveNoise3, ValueRemoveNoise3,
                                Inversion, ColorText, ColorFon, TextDeviation, FonDeviation, ValueTextDeviation, ValueFonDeviation);

            // No ink was found, so an empty list is returned.
            if (SymbolPos.Count < 1) return Result;


            Single FirstPercent;
            Single SecondPercent;
            Char FirstSymbol = '\0';
            Char SecondSymbol = '\0';

            Boolean Detection = Convert.ToBoolean(SpaceDetection);
            // For example, 80 gives 0.2, so a joined pair needs SecondPercent of at least 51.2 out
            // of 256.
            Single DetectionPercent = 1.0f - (Convert.ToSingle(SpaceDetectionPercent) / 100.0f);

            for (Int32 a = 0; a < SymbolPos.Count; a++)
            {
                // Also sets the Plus fields to this single box.
                String ImgStr = ImageToString(a, 0);

                FirstPercent = 0.0f;
                SecondPercent = 0.0f;
                FirstSymbol = SecondSymbol = '\0';
                String ImgStrPlus = "";
                // The joined string is built only when the next box starts above this box's Y plus
                // its width. That call leaves the Plus fields on the joined region.
                if (Detection)
                {
                    if (a + 1 < SymbolPos.Count)
                    {
                        if (SymbolPos[a + 1].Y < SymbolPos[a].Y + SymbolPos[a].Width)
                        {
                            ImgStrPlus = ImageToString(a, 1);
                        }
                    }
                }

                // Number of cells in a 16x16 grid, and so the length of each compared string.
                Int32 countMax = 256;
                for (Int32 i = 0; i < BaseSymbol.Count; i++)
                {
                    // Templates whose type is not enabled are skipped.
                    Boolean Symbol = false;
                    if (TypeRus == 1 && BaseSymbol[i].TypeSymbol == (Int32)Constants.SymbolTypes.Rus) Symbol = true;
                    if (TypeEn == 1 && BaseSymbol[i].TypeSymbol == (Int32)Constants.SymbolTypes.En) Symbol = true;
                    if (TypeNum == 1 && BaseSymbol[i].TypeSymbol == (Int32)Constants.SymbolTypes.Num) Symbol = true;
                    if (TypeOther == 1 && BaseSymbol[i].TypeSymbol == (Int32)Constants.SymbolTypes.Other) Symbol = true;
                    if (!Symbol) continue;

                    Int32 Count = 0;
                    Single PercentRatio;
                    Int32 CountPlus = 0;
                    Single PercentRatioPlus;
                    // The ratio penalty is always at least 1: the larger ratio divided by the
                    // smaller. For example, a 20x40 box (0.5) against a template ratio of 0.6
                    // gives 1.2, so a raw count of 200 scores about 166.7.
                    Single QuantisedRatio = (Single)SymbolPos[a].Width / (Single)SymbolPos[a].Height;
                    if (QuantisedRatio > BaseSymbol[i].Ratio) PercentRatio = QuantisedRatio / BaseSymbol[i].Ratio;
                    else PercentRatio = BaseSymbol[i].Ratio / QuantisedRatio;

                    // The Plus fields hold the joined region if ImgStrPlus was built, or else the
                    // single box.
                    Single QuantisedRatioPlus = (Single)PlusWidth / (Single)PlusHeight;
                    if (QuantisedRatioPlus > BaseSymbol[i].Ratio) PercentRatioPlus = QuantisedRatioPlus / BaseSymbol[i].Ratio;
                    else PercentRatioPlus = BaseSymbol[i].Ratio / QuantisedRatioPlus;

                    // Each cell adds 1 when the box and template agree on black versus not-black
                    // and subtracts 1 when they differ. Counts run from -256 to 256.
                    for (Int32 a2 = 0; a2 < countMax; a2++)
                    {
                        if (ImgStr[a2] == '0')
                        {
                            if (BaseSymbol[i].Image[a2] == '0') Count++;
                            else Count--;
                        }
                        else
                        {
                            if (BaseSymbol[i].Image[a2] != '0') Count++;
                            else Count--;
                        }
                        // With no joined string, CountPlus stays 0, so SecondPercent stays 0 and
                        // can never win.
                        if (ImgStrPlus != "")
                        {
                            if (ImgStrPlus[a2] == '0')
                            {
                                if (BaseSymbol[i].Image[a2] == '0') CountPlus++;
                                else CountPlus--;
                            }
                            else
                            {
                                if (BaseSymbol[i].Image[a2] != '0') CountPlus++;
                                else CountPlus--;
                            }
                        }
                    }

                    // Only scores above 0 are kept. If no template scores above 0, FirstSymbol
                    // stays '\0' and nothing is added for this box.
                    if ((Count / PercentRatio) > FirstPercent)
                    {
                        FirstPercent = Count / PercentRatio;
                        FirstSymbol = BaseSymbol[i].Symbol;
                    }

                    if ((CountPlus / PercentRatioPlus) > SecondPercent)
                    {
                        SecondPercent = CountPlus / PercentRatioPlus;
                        SecondSymbol = BaseSymbol[i].Symbol;
                    }
                }

                // A single-box score strictly higher than the joined score is reported straight
                // away. A tie goes on to the joined-pair test.
                if (FirstPercent > SecondPercent)
                {
                    if (FirstSymbol != '\0')
                        Result.Add(new ResultList()
                        {
                            Symbol = FirstSymbol,
                            Percent = FirstPercent / 256.0f,
                            PosX = SymbolPos[a].X / Increase,
                            PosY = SymbolPos[a].Y / Increase,
                            Width = SymbolPos[a].Width / Increase,
                            Height = SymbolPos[a].Height / Increase,
                        });
                }
                else
                {
                    // The joined pair is reported only if its normalised score reaches the
                    // detection threshold. Otherwise the single-box result is used.
                    if ((SecondPercent / 256.0f) >= DetectionPercent)
                    {
                        if (SecondSymbol != '\0')
                        {

                            Result.Add(new ResultList()
                            {
                                Symbol = SecondSymbol,
                                Percent = SecondPercent / 256.0f,
                                PosX = PlusPosX / Increase,
                                PosY = PlusPosY / Increase,
                                Width = PlusWidth / Increase,
                                Height = PlusHeight / Increase,
                            });
                            // Skips the next box, since it has been reported as part of this pair.
                            a++;
                        }
                    }
                    else
                    {
                        // Fallback when the joined pair was not good enough. Nothing is added if
                        // no template scored above 0.
                        if (FirstSymbol != '\0')
                            Result.Add(new ResultList()
                            {
                                Symbol = FirstSymbol,
                                Percent = FirstPercent / 256.0f,
                                PosX = SymbolPos[a].X / Increase,
                                PosY = SymbolPos[a].Y / Increase,
                                Width = SymbolPos[a].Width / Increase,
                                Height = SymbolPos[a].Height / Increase,
                            });
                    }
                }
            }

            return Result;
        }

        /// <summary>
        /// Scales the region chosen by SymbolSize from Output down to 16x16 with nearest-neighbour
        /// sampling. It returns 256 characters in row order: '0' for pure black, '1' for anything
        /// else. CountSymbol 0 uses box num alone; any other value tries to join num with the next
        /// box.
        /// </summary>
        private static String ImageToString(Int32 num, Int32 CountSymbol)
        {
            String IS = "";

            // A new Bitmap(16,16) is 32-bit ARGB, so each pixel is 4 bytes and the 64-byte rows
            // carry no padding. The a2*4 indexing below relies on that.
            Bitmap SmallImg = new Bitmap(16, 16);

            Graphics GraphSmall = Graphics.FromImage(SmallImg);
            // Nearest-neighbour sampling with no smoothing keeps the cells pure black or white, so
            // the zero test below is meaningful.
            GraphSmall.InterpolationMode = InterpolationMode.NearestNeighbor;
            GraphSmall.PixelOffsetMode = PixelOffsetMode.Half;
            GraphSmall.SmoothingMode = SmoothingMode.None;

            // Must run before DrawImage, because the source rectangle is read from the Plus fields
            // it sets.
            SymbolSize(num, CountSymbol);

            GraphSmall.DrawImage(Output, new Rectangle(0, 0, 16, 16), new Rectangle(PlusPosX, PlusPosY, PlusWidth, PlusHeight), GraphicsUnit.Pixel);

            Rectangle rect = new Rectangle(0, 0, SmallImg.Width, SmallImg.Height);
            BitmapData bmpData = SmallImg.LockBits(rect, ImageLockMode.ReadWrite, SmallImg.PixelFormat);
            IntPtr ptr = bmpData.Scan0;
            Int32 bytes = Math.Abs(bmpData.Stride) * SmallImg.Height;
            Byte[] data2 = new Byte[bytes];
            Marshal.Copy(ptr, data2, 0, bytes);
            SmallImg.UnlockBits(bmpData);

            for (Int32 a2 = 0; a2 < (SmallImg.Width * SmallImg.Height); a2++)
            {
                // The bytes are stored as blue, green, red, alpha. This packs red low and blue
                // high, the same layout as ColorToDec.
                Int32 pixelColor = (data2[a2 * 4 + 2]) + ((data2[a2 * 4 + 1]) << 8) + ((data2[a2 * 4]) << 16);
                if (pixelColor == 0) IS += "0";
                else IS += "1";
            }
            GraphSmall.Dispose();
            SmallImg.Dispose();

            return IS;
        }

        /// <summary>
        /// Sets the Plus fields to the region to be sampled. For CountSymbol 0 that is box index.
        /// Otherwise it is the smallest rectangle covering box index and index+1 when the next box
        /// starts above index's Y plus its width, and box index alone if not. If index is out of
        /// range in the non-zero case, the fields keep their earlier values.
        /// </summary>
        private static void SymbolSize(Int32 index, Int32 CountSymbol)
        {
            if (CountSymbol == 0)
            {
                PlusPosX = SymbolPos[index].X;
                PlusPosY = SymbolPos[index].Y;
                PlusWidth = SymbolPos[index].Width;
                PlusHeight = SymbolPos[index].Height;
            }
            else
            {
                if (index + 1 < SymbolPos.Count &&
                        SymbolPos[index + 1].Y < SymbolPos[index].Y + SymbolPos[index].Width)
                {
                    PlusPosX = SymbolPos[index].X;
                    // The joined width runs from this box's left edge to the next box's right
                    // edge. For example, boxes at X 10 width 20 and X 35 width 15 give width 40.
                    PlusWidth = SymbolPos[index + 1].Right - SymbolPos[index].X;

                    // Top of the union: the smaller of the two Y values.
                    if (SymbolPos[index].Y < SymbolPos[index + 1].Y) PlusPosY = SymbolPos[index].Y;
                    else PlusPosY = SymbolPos[index + 1].Y;

                    // Bottom of the union: the larger of the two bottoms, measured from the chosen
                    // top.
                    if (SymbolPos[index].Bottom < SymbolPos[index + 1].Bottom)
                        PlusHeight = SymbolPos[index + 1].Bottom - PlusPosY;
                    else PlusHeight = SymbolPos[index].Bottom - PlusPosY;
                }
                else if (index < SymbolPos.Count)
                {
                    PlusPosX = SymbolPos[index].X;
                    PlusPosY = SymbolPos[index].Y;
                    PlusWidth = SymbolPos[index].Width;
                    PlusHeight = SymbolPos[index].Height;
                }
            }
        }


        /// <summary>
        /// Joins recognised symbols in list order into text. Results on the same visual line are
        /// separated by a space when the gap between them is wider than MidWidth. A line break is
        /// added when the next result starts at or below the current one's bottom. The last symbol
        /// gets no suffix, and an empty list gives an empty string.
        /// </summary>
        public static String SymbolsToString(List<ResultList> Result, Int32 MidWidth)
        {
            String text = "";
            if (Result.Count > 0)
            {
                for (Int32 i = 0; i < Result.Count; i++)
                {
                    if (i + 1 < Result.Count)
                    {
                        // Same line when the current bottom lies below the next result's top. For
                        // example, PosY 10 with Height 12 and a next PosY of 15 counts as the same
                        // line.
                        if (Result[i].PosY + Result[i].Height > Result[i + 1].PosY)
                        {
                            // For example, PosX 10 and Width 8 end at 18. A next PosX of 30 leaves
                            // a gap of 12, which gives a space when MidWidth is 5.
                            if (Result[i + 1].PosX - (Result[i].PosX + Result[i].Width) > MidWidth)
                                text += Result[i].Symbol.ToString() + " ";
                            else text += Result[i].Symbol.ToString();
                        }
                        else text += Result[i].Symbol.ToString() + "\r\n";
                    }
                    else text += Result[i].Symbol.ToString();
                }
            }
            return text;
        }

        /// <summary>
        /// Brightness threshold test on a pixel packed with red low and blue high. Each channel is
        /// scaled by its percentage (100 keeps it as is). The result is false only when all three
        /// scaled channels are below Value.
        /// </summary>
        private static Boolean CompareColor(Int32 PixelColor, Int32 Value,
            Int32 ScrollBarR, Int32 ScrollBarG, Int32 ScrollBarB)
        {
            Single r = ((PixelColor & 0xFF) * ScrollBarR) / 100.0f;
            Single g = (((PixelColor >> 8) & 0xFF) * ScrollBarG) / 100.0f;
            Single b = ((PixelColor >> 16) * ScrollBarB) / 100.0f;

            // For example, red 200, green 10 and blue 10 with all percentages at 100 and Value
            // 128: red is not below 128, so the result is true.
            if (r < Value && g < Value && b < Value) return false;
            return true;
        }

        /// <summary>
        /// True when every channel of the first colour lies within plus or minus Deviation of the
        /// same channel of the second, bounds included.
        /// </summary>
        private static Boolean CompareColor(Int32 PixelColor, Int32 PixelColor2, Int32 Deviation)
        {
            Int32 r1 = PixelColor & 0xFF;
            Int32 g1 = (PixelColor >> 8) & 0xFF;
            Int32 b1 = PixelColor >> 16;

            Int32 r2 = PixelColor2 & 0xFF;
            Int32 g2 = (PixelColor2 >> 8) & 0xFF;
            Int32 b2 = PixelColor2 >> 16;

            Int32 r2_min = r2 - Deviation;
            Int32 r2_max = r2 + Deviation;

            Int32 g2_min = g2 - Deviation;
            Int32 g2_max = g2 + Deviation;

            Int32 b2_min = b2 - Deviation;
            Int32 b2_max = b2 + Deviation;
            // For example, red 100 against a reference red of 110 with Deviation 10: the lower
            // bound is 100, so red passes.
            if (r1 < r2_min || r1 > r2_max ||
                    g1 < g2_min || g1 > g2_max ||
                    b1 < b2_min || b1 > b2_max) return false;
            return true;
        }

        /// <summary>
        /// Packs a Color into the same red-low, blue-high integer layout used for the pixel arrays,
        /// so the two can be compared.
        /// </summary>
        private static Int32 ColorToDec(Color color)
        {
            return color.R + (color.G << 8) + (color.B << 16);
        }

        /// <summary>
        /// Builds the enlarged working image and refills SymbolPos. It first sorts each source
        /// pixel into text or background using the colour lists, deviations and a brightness
        /// threshold, then runs optional noise removal. Next it draws the result scaled up by
        /// Increase and applies optional smoothing, inversion and long-line removal. Last it splits
        /// the image into text lines and characters.
        /// </summary>
        private static Bitmap BlackWhite(Bitmap img, Int32 Filter, Int32 FilterR, Int32 FilterG, Int32 FilterB,
            Int32 Smoothing, Int32 SmoothingLevel, Int32 SmoothingGaus, Int32 SmoothingFilter,
            Int32 DeleteLineHorizontal, Int32 ValueDeleteLineHorizontal,
            Int32 DeleteLineVertical, Int32 ValueDeleteLineVertical,
            Int32 RemoveNoise1, Int32 ValuRemoveNoise1, Int32 RemoveNoise2, Int32 ValueRemoveNoise2, Int32 RemoveNoise3, Int32 ValueRemoveNoise3,
            Int32 Inversion, List<Color> ColorText, List<Color> ColorFon, Int32 TextDeviation, Int32 FonDeviation,
            Int32 ValueTextDeviation, Int32 ValueFonDeviation)
        {
            // Offsets of the 8 neighbours of a pixel, used by the isolated-pixel filter.
            Int32[,] stc8 = new Int32[8, 2] {
                { -1, -1 }, { 0, -1 }, { 1, -1 },
                { -1,  0 },           { 1,  0 },
                { -1,  1 }, { 0,  1 }, { 1,  1 }
            };

            // Must be set before NewImg is sized, since the enlargement and all later scaled
            // values depend on it.
            if (Smoothing == 1) Increase = SmoothingLevel;
            // Working copy whose pixels are read as 4 bytes each with no row padding.
            Bitmap Img = new Bitmap(img);
            Int32 ImgW = Img.Width;
            Int32 ImgH = Img.Height;

            Bitmap NewImg = new Bitmap(ImgW * Increase, ImgH * Increase);
            Graphics gr = Graphics.FromImage(NewImg);
            Rectangle IMGRect = new Rectangle(0, 0, ImgW, ImgH);
            BitmapData IMGbmpData = Img.LockBits(IMGRect, ImageLockMode.ReadWrite, Img.PixelFormat);
            IntPtr IMGptr = IMGbmpData.Scan0;
            Int32 IMGbytes = Math.Abs(IMGbmpData.Stride) * ImgH;
            Byte[] IMGdata = new Byte[IMGbytes];
            Marshal.Copy(IMGptr, IMGdata, 0, IMGbytes);
            Img.UnlockBits(IMGbmpData);

            Int32[,] ImgColor = new Int32[ImgW, ImgH];

            // Index a maps to column a % ImgW and row a / ImgW. The packed value puts red in the
            // low byte.
            for (Int32 a = 0; a < ImgW * ImgH; a++)
                ImgColor[a % ImgW, a / ImgW] = IMGdata[a * 4 + 2] + (IMGdata[a * 4 + 1] << 8) + (IMGdata[a * 4] << 16);

            Int32 NewImgW = NewImg.Width;
            Int32 NewImgH = NewImg.Height;
            // The value given to text pixels by the colour-list tests. With Inversion it and
            // ImgWhite swap, while the brightness threshold below still writes plain 0 and
            // 0xFFFFFF.
            Int32 ImgBlack = 0x000000;
            Int32 ImgWhite = 0xFFFFFF;
            Int32 FilterColor = Filter;

            Brush BlackBrush = new SolidBrush(Color.Black);
            Brush WhiteBrush = new SolidBrush(Color.White);

            if (Inversion == 1)
            {
                ImgBlack = 0xFFFFFF;
                ImgWhite = 0x000000;
            }

            Int32 NumberTextDeviation = ValueTextDeviation;
            Int32 NumberFonDeviation = ValueFonDeviation;
            Boolean TextDeviationVer = Convert.ToBoolean(TextDeviation);
            Boolean FonDeviationVer = Convert.ToBoolean(FonDeviation);

            // Each pixel gets a text decision first, then a background decision, then the
            // brightness threshold if neither list settled it.
            for (Int32 x = 0; x < ImgW; x++)
            {
                for (Int32 y = 0; y < ImgH; y++)
                {
                    Boolean Set = false;
                    // With text deviation on, any pixel matching no background colour is taken as
                    // text. A non-null but empty background list therefore turns every pixel into
                    // text.
                    if (TextDeviationVer)
                    {
                        if (ColorFon != null)
                        {
                            for (Int32 a = 0; a < ColorFon.Count; a++)
                            {
                                if (CompareColor(ImgColor[x, y], ColorToDec(ColorFon[a]), NumberFonDeviation)) { Set = true; break; }
                            }
                            // Pixels that match a background colour fall through to the next test
                            // instead of being decided here.
                            if (!Set) { ImgColor[x, y] = ImgBlack; continue; }
                        }
                    }
                    else
                    {
                        // Without text deviation, a pixel is taken as text only if it matches a
                        // listed text colour within NumberTextDeviation.
                        if (ColorText != null)
                        {
                            for (Int32 a = 0; a < ColorText.Count; a++)
                            {
                                if (CompareColor(ImgColor[x, y], ColorToDec(ColorText[a]), NumberTextDeviation))
                                { Set = true; break; }
                            }
                            if (Set) { ImgColor[x, y] = ImgBlack; continue; }
                        }
                    }

                    Set = false;
                    // With background deviation on, any pixel not matching a text colour becomes
                    // background.
                    if (FonDeviationVer)
                    {
                        if (ColorText != null)
                        {
                            for (Int32 a = 0; a < ColorText.Count; a++)
                            {
                                if (CompareColor(ImgColor[x, y], ColorToDec(ColorText[a]), NumberTextDeviation))
                                { Set = true; break; }
                            }
                            if (!Set) { ImgColor[x, y] = ImgWhite; continue; }
                        }
                    }
                    else
                    {
                        // Otherwise only pixels matching a listed background colour become
                        // background.
                        if (ColorFon != null)
                        {
                            for (Int32 a = 0; a < ColorFon.Count; a++)
                            {
                                if (CompareColor(ImgColor[x, y], ColorToDec(ColorFon[a]), NumberFonDeviation)) { Set = true; break; }
                            }
                            if (Set) { ImgColor[x, y] = ImgWhite; continue; }
                        }
                    }

                    // Neither list decided the pixel. At least one bright-enough channel makes it
                    // 0x000000; otherwise it becomes white.
                    if (CompareColor(ImgColor[x, y], FilterColor, FilterR, FilterG, FilterB)) ImgColor[x, y] = 0x000000;
                    else ImgColor[x, y] = 0xFFFFFF;
                }
            }

            // Clears horizontal runs of ImgBlack pixels no longer than ValueRemoveNoise2,
            // including runs that touch the right edge. For example, with value 2, a run of 2 is
            // cleared and a run of 3 is kept.
            if (RemoveNoise2 == 1)
            {
                for (Int32 y = 0; y < ImgH; y++)
                {
                    Boolean sw = false;
                    Int32 posx = 0;
                    Int32 n = 0;
                    for (Int32 x = 0; x < ImgW; x++)
                    {
                        if (ImgColor[x, y] == ImgBlack)
                        {
                            if (!sw)
                            {
                                sw = true; posx = x; n = 1;
                            }
                            else n++;

                            // A run reaching the last column has no following pixel to end it, so
                            // it is checked here.
                            if (x == ImgW - 1)
                                if (n <= ValueRemoveNoise2)
                                    for (Int32 n2 = 0; n2 < n; n2++)
                                        ImgColor[n2 + posx, y] = ImgWhite;
                        }
                        else
                            if (sw)
                            {
                                if (n <= ValueRemoveNoise2)
                                    for (Int32 n2 = 0; n2 < n; n2++)
                                        ImgColor[n2 + posx, y] = ImgWhite;
                                sw = false; n = 0;
                            }
                    }
                }
            }

            // The same run-length filter as above, applied to columns with ValueRemoveNoise3.
            if (RemoveNoise3 == 1)
            {
                for (Int32 x = 0; x < ImgW; x++)
                {
                    Boolean sw = false;
                    Int32 posy = 0;
                    Int32 n = 0;
                    for (Int32 y = 0; y < ImgH; y++)
                    {
                        if (ImgColor[x, y] == ImgBlack)
                        {
                            if (!sw)
                            {
                                sw = true; posy = y; n = 1;
                            }
                            else n++;

                            if (y == ImgH - 1)
                                if (n <= ValueRemoveNoise3)
                                    for (Int32 n2 = 0; n2 < n; n2++)
                                        ImgColor[x, n2 + posy] = ImgWhite;
                        }
                        else
                            if (sw)
                            {
                                if (n <= ValueRemoveNoise3)
                                    for (Int32 n2 = 0; n2 < n; n2++)
                                        ImgColor[x, n2 + posy] = ImgWhite;
                                sw = false; n = 0;
                            }
                    }
                }
            }

            // Clears ImgBlack pixels that have too many white neighbours. The check works in
            // place, row by row, so a pixel cleared earlier counts as white for the pixels after
            // it.
            if (RemoveNoise1 == 1)
            {
                // The white-neighbour count that clears a pixel. Value 1 needs all 8 neighbours
                // white; value 3 needs 6.
                Int32 CountPixel = 9 - ValuRemoveNoise1;
                // The outer frame is whitened so every tested pixel has all 8 neighbours inside
                // the array.
                for (Int32 x = 0; x < ImgW; x++) ImgColor[x, 0] = ImgWhite;
                for (Int32 x = 0; x < ImgW; x++) ImgColor[x, ImgH - 1] = ImgWhite;
                for (Int32 y = 0; y < ImgH; y++) ImgColor[0, y] = ImgWhite;
                for (Int32 y = 0; y < ImgH; y++) ImgColor[ImgW - 1, y] = ImgWhite;

                for (Int32 y = 1; y < ImgH - 1; y++)
                    for (Int32 x = 1; x < ImgW - 1; x++)
                        if (ImgColor[x, y] == ImgBlack)
                        {
                            Int32 c = 0;
                            for (Int32 a = 0; a < 8; a++)
                                if (ImgColor[x + stc8[a, 0], y + stc8[a, 1]] == ImgWhite) c++;
                            if (c >= CountPixel) ImgColor[x, y] = ImgWhite;
                        }
            }

            // The canvas starts white. Only pixels equal to 0 are drawn as Increase-by-Increase
            // black squares, whatever the Inversion setting.
            gr.FillRectangle(WhiteBrush, 0, 0, NewImgW, NewImgH);

            for (Int32 x = 0; x < ImgW; x++)
            {
                for (Int32 y = 0; y < ImgH; y++)
                    if (ImgColor[x, y] == 0)
                        gr.FillRectangle(BlackBrush, x * Increase, y * Increase, Increase, Increase);
            }

            Rectangle NEWIMGRect = new Rectangle(0, 0, NewImgW, NewImgH);
            // Stays locked until the final pixels are copied back. NewImg is 32-bit ARGB, so the
            // 4-byte indexing holds.
            BitmapData NEWIMGbmpData = NewImg.LockBits(NEWIMGRect, ImageLockMode.ReadWrite, NewImg.PixelFormat);
            IntPtr NEWIMGptr = NEWIMGbmpData.Scan0;
            Int32 NEWIMGbytes = Math.Abs(NEWIMGbmpData.Stride) * NewImgH;
            Byte[] NEWIMGdata = new Byte[NEWIMGbytes];
            Marshal.Copy(NEWIMGptr, NEWIMGdata, 0, NEWIMGbytes);
            Int32[,] NewImgColor = new Int32[NewImgW, NewImgH];

            // The same packing as for the source image, so the low byte below is red.
            for (Int32 a = 0; a < NewImgW * NewImgH; a++)
                NewImgColor[a % NewImgW, a / NewImgW] = NEWIMGdata[a * 4 + 2] + (NEWIMGdata[a * 4 + 1] << 8) + (NEWIMGdata[a * 4] << 16);

            if (Smoothing == 1)
            {
                Int32 SmoGaus = SmoothingGaus;

                // Each pass averages the centre pixel with its four diagonal neighbours, in place,
                // leaving the outer rows and columns unchanged. For example, three white and two
                // black give 765 / 5 = 153.
                for (Int32 b = 0; b < SmoGaus; b++)
                {
                    for (Int32 y = 1; y < NewImgH - 1; y++)
                    {
                        for (Int32 x = 1; x < NewImgW - 1; x++)
                        {
                            Int32 sm = NewImgColor[x - 1, y - 1] & 0xFF;
                            sm += NewImgColor[x + 1, y - 1] & 0xFF;
                            sm += NewImgColor[x, y] & 0xFF;
                            sm += NewImgColor[x - 1, y + 1] & 0xFF;
                            sm += NewImgColor[x + 1, y + 1] & 0xFF;
                            sm = sm / 5; NewImgColor[x, y] = sm + (sm << 8) + (sm << 16);
                        }
                    }
                }

                Int32 SmFilter = SmoothingFilter;
                // Re-binarises after blurring: a low byte above SmoothingFilter becomes white and
                // the rest black. With a filter of 128, the 153 above turns white.
                for (Int32 y = 0; y < NewImgH; y++)
                {
                    for (Int32 x = 0; x < NewImgW; x++)
                    {
                        if ((NewImgColor[x, y] & 0xFF) > SmFilter) NewImgColor[x, y] = 0xFFFFFF;
                        else NewImgColor[x, y] = 0x000000;
                    }
                }
            }

            // Swaps black and white across the whole enlarged image.
            if (Inversion == 1)
            {
                for (Int32 y = 0; y < NewImgH; y++)
                {
                    for (Int32 x = 0; x < NewImgW; x++)
                    {
                        if (NewImgColor[x, y] == 0x000000) NewImgColor[x, y] = 0xFFFFFF;
                        else NewImgColor[x, y] = 0x000000;
                    }
                }
            }

            if (DeleteLineHorizontal == 1)
            {
                // The minimum run length is given in source pixels and scaled here into enlarged
                // pixels. For example, 10 with Increase 5 gives 50.
                Int32 ValueDelete = ValueDeleteLineHorizontal * Increase;
                // The frame is whitened so the above and below checks stay inside the image.
                for (Int32 x = 0; x < NewImgW; x++) NewImgColor[x, 0] = 0xFFFFFF;
                for (Int32 x = 0; x < NewImgW; x++) NewImgColor[x, NewImgH - 1] = 0xFFFFFF;
                for (Int32 y = 0; y < NewImgH; y++) NewImgColor[0, y] = 0xFFFFFF;
                for (Int32 y = 0; y < NewImgH; y++) NewImgColor[NewImgW - 1, y] = 0xFFFFFF;

                for (Int32 y = 0; y < NewImgH; y++)
                {
                    Boolean sw = false;
                    Int32 posx = 0;
                    Int32 n = 0;
                    for (Int32 x = 0; x < NewImgW; x++)
                    {
                        // Black runs at least ValueDelete long are long-line candidates.
                        if (NewImgColor[x, y] == 0x000000)
                        {
                            if (!sw)
                            {
                                sw = true; posx = x; n = 1;
                            }
                            else n++;

                            if (x + 1 == NewImgW)
                                if (n >= ValueDelete)
                                    for (Int32 n2 = 0; n2 < n; n2++)
                                    {
                                        Boolean isHor = false;
                                        // A pixel in a long run is cleared when the pixel above or
                                        // below it is white. Rows are handled top to bottom in
                                        // place, so a pixel cleared in one row counts as white for
                                        // the row below.
                                        if (y > 0 && NewImgColor[n2 + posx, y - 1] == 0xFFFFFF) isHor = true;
                                        if (y + 1 < NewImgH && NewImgColor[n2 + posx, y + 1] == 0xFFFFFF) isHor = true;
                                        if (isHor) NewImgColor[n2 + posx, y] = 0xFFFFFF;
                                    }
                        }
                        else
                        {
                            if (sw)
                            {
                                if (n >= ValueDelete)
                                    for (Int32 n2 = 0; n2 < n; n2++)
                                    {
                                        Boolean isHor = false;
                                        if (y > 0 && NewImgColor[n2 + posx, y - 1] == 0xFFFFFF) isHor = true;
                                        if (y + 1 < NewImgH && NewImgColor[n2 + posx, y + 1] == 0xFFFFFF) isHor = true;
                                        if (isHor) NewImgColor[n2 + posx, y] = 0xFFFFFF;
                                    }
                                sw = false; n = 0;
                            }
                        }
                    }
                }
            }

            // The same long-run removal as above, done along columns and checking the left and
            // right neighbours. Columns are processed left to right in place.
            if (DeleteLineVertical == 1)
            {
                Int32 ValueDelete = ValueDeleteLineVertical * Increase;
                for (Int32 x = 0; x < NewImgW; x++) NewImgColor[x, 0] = 0xFFFFFF;
                for (Int32 x = 0; x < NewImgW; x++) NewImgColor[x, NewImgH - 1] = 0xFFFFFF;
                for (Int32 y = 0; y < NewImgH; y++) NewImgColor[0, y] = 0xFFFFFF;
                for (Int32 y = 0; y < NewImgH; y++) NewImgColor[NewImgW - 1, y] = 0xFFFFFF;

                for (Int32 x = 0; x < NewImgW; x++)
                {
                    Boolean sw = false;
                    Int32 posy = 0;
                    Int32 n = 0;
                    for (Int32 y = 0; y < NewImgH; y++)
                    {
                        if (NewImgColor[x, y] == 0x000000)
                        {
                            if (!sw)
                            {
                                sw = true; posy = y; n = 1;
                            }
                            else n++;

                            if (y + 1 == NewImgH)
                                if (n >= ValueDelete)
                                    for (Int32 n2 = 0; n2 < n; n2++)
                                    {
                                        Boolean isVer = false;
                                        if (x > 0 && NewImgColor[x - 1, n2 + posy] == 0xFFFFFF) isVer = true;
                                        if (x + 1 < NewImgW && NewImgColor[x + 1, n2 + posy] == 0xFFFFFF) isVer = true;
                                        if (isVer) NewImgColor[x, n2 + posy] = 0xFFFFFF;
                                    }
                        }
                        else
                        {
                            if (sw)
                            {
                                if (n >= ValueDelete)
                                    for (Int32 n2 = 0; n2 < n; n2++)
                                    {
                                        Boolean isVer = false;
                                        if (x > 0 && NewImgColor[x - 1, n2 + posy] == 0xFFFFFF) isVer = true;
                                        if (x + 1 < NewImgW && NewImgColor[x + 1, n2 + posy] == 0xFFFFFF) isVer = true;
                                        if (isVer) NewImgColor[x, n2 + posy] = 0xFFFFFF;
                                    }
                                sw = false; n = 0;
                            }
                        }
                    }
                }
            }

            // Row bands give the text lines, and one list of column spans per band gives the
            // characters.
            List<Line> SymbolLineY = new List<Line>();
            List<List<Line>> SymbolLineX = new List<List<Line>>();

            SymbolPos.Clear();

            // Black pixel count for each row of the enlarged image.
            Int32[] ResY = new Int32[NewImgH];

            for (Int32 y = 0; y < NewImgH; y++)
            {
                for (Int32 x = 0; x < NewImgW; x++)
                {
                    if (NewImgColor[x, y] == 0) ResY[y]++;
                }
            }

            Int32 pos = 0;
            Int32 pos2 = 0;

            Boolean sw2 = false;
            // A band opens at the first row with ink. It closes at the next empty row or at the
            // last row, and the closing row becomes End.
            for (Int32 y = 0; y < NewImgH; y++)
            {
                if (!sw2 && ResY[y] != 0)
                {
                    sw2 = true; pos = y;
                }
                else
                {
                    if (sw2 && (ResY[y] == 0 || y == (NewImgH - 1)))
                    {
                        pos2 = y; sw2 = false;
                        SymbolLineY.Add(new Line()
                        {
                            Begin = pos,
                            End = pos2
                        });
                    }
                }
            }
            // Average band height, later cut to 30 percent in integer arithmetic. If there are no
            // bands it stays 0.
            Int32 S1 = 0;
            for (Int32 i = 0; i < SymbolLineY.Count; i++)
            {
                S1 += SymbolLineY[i].End - SymbolLineY[i].Begin;
            }
            if (SymbolLineY.Count > 0)
                S1 = S1 / SymbolLineY.Count;
            // For example, bands of 50 and 40 rows average 45, and 45 - 31 gives 14.
            S1 = S1 - ((S1 * 70) / 100);
            // Bands separated by fewer rows than that threshold are joined, so dots and accents
            // are kept with their text line.
            for (Int32 i = 0; i < SymbolLineY.Count - 1; i++)
            {
                if ((SymbolLineY[i + 1].Begin - SymbolLineY[i].End) < S1)
                {
                    SymbolLineY[i].End = SymbolLineY[i + 1].End;
                    SymbolLineY.RemoveAt(i + 1);
                    // The merged line is compared with the next span too.
                    i--;
                }
            }

            // For each band, counts black pixels per column over the band's rows and splits the
            // columns into character spans the same way the rows were split.
            for (Int32 n1 = 0; n1 < SymbolLineY.Count; n1++)
            {
                SymbolLineX.Add(new List<Line>());
                Int32[] ResX = new Int32[NewImgW];

                for (Int32 x = 0; x < NewImgW; x++)
                {
                    for (Int32 y = SymbolLineY[n1].Begin; y < SymbolLineY[n1].End; y++)
                    {
                        if (NewImgColor[x, y] == 0) ResX[x]++;
                    }
                }

                for (Int32 x = 0; x < NewImgW; x++)
                {
                    if (!sw2 && ResX[x] != 0)
                    {
                        sw2 = true; pos = x;
                    }
                    else
                    {
                        if (sw2 && (ResX[x] == 0 || x == (NewImgW - 1)))
                        {
                            pos2 = x; sw2 = false;
                            SymbolLineX[n1].Add(new Line()
                            {
                                Begin = pos,
                                End = pos2
                            });
                        }
                    }
                }
            }

            // Each span is tightened vertically by skipping blank rows at its top and bottom
            // within the band. SymbolPos keeps the band-then-span order that Recognize and
            // SymbolsToString rely on.
            for (Int32 a = 0; a < SymbolLineY.Count; a++)
            {
                foreach (Line L in SymbolLineX[a])
                {
                    // Number of leading rows with no black pixel inside the span's columns.
                    Int32 StartPositionY = 0;
                    for (Int32 y = SymbolLineY[a].Begin; y < SymbolLineY[a].End; y++)
                    {
                        Boolean IsBlack = false;
                        for (Int32 x = L.Begin; x < L.End; x++)
                        {
                            if (NewImgColor[x, y] == 0) { IsBlack = true; break; }
                        }
                        if (!IsBlack) StartPositionY++;
                        else break;
                    }

                    Int32 EndPositionY = 0;
                    // Number of trailing blank rows counted up from End - 1. The count stops
                    // before reaching Begin.
                    for (Int32 y = SymbolLineY[a].End - 1; y > SymbolLineY[a].Begin; y--)
                    {
                        Boolean IsBlack = false;
                        for (Int32 x = L.Begin; x < L.End; x++)
                        {
                            if (NewImgColor[x, y] == 0) { IsBlack = true; break; }
                        }
                        if (!IsBlack) EndPositionY++;
                        else break;
                    }

                    // For example, a band from 100 to 160 with 5 blank rows on top and 7 at the
                    // bottom gives Y 105 and height 160 - 7 - 105 = 48.
                    Int32 PositionX = L.Begin;
                    Int32 PositionY = SymbolLineY[a].Begin + StartPositionY;
                    Int32 Width = L.End - PositionX;
                    Int32 Height = SymbolLineY[a].End - EndPositionY - PositionY;

                    SymbolPos.Add(new Rectangle(PositionX, PositionY, Width, Height));
                }
            }

            // Writes the processed pixels back, assuming rows of exactly NewImgW * 4 bytes with no
            // padding.
            for (Int32 y = 0; y < NewImgH; y++)
            {
                for (Int32 x = 0; x < NewImgW; x++)
                {
                    // Byte offset of pixel (x, y): the row start plus 4 bytes per pixel.
                    Int32 yy = y * NewImgW * 4 + x * 4;

                    NEWIMGdata[yy + 2] = (Byte)(NewImgColor[x, y] & 0xFF);
                    NEWIMGdata[yy + 1] = (Byte)((NewImgColor[x, y] >> 8) & 0xFF);
                    NEWIMGdata[yy] = (Byte)((NewImgColor[x, y] >> 16));
                }
            }

            // The bits stay locked until the final pixels are written back.
            Marshal.Copy(NEWIMGdata, 0, NEWIMGptr, NEWIMGbytes);
            // The returned NewImg becomes Output in Recognize, so it is not disposed here. Only
            // the brushes, the Graphics object and the copy of the source are released.
            NewImg.UnlockBits(NEWIMGbmpData);
            BlackBrush.Dispose();
            WhiteBrush.Dispose();
            gr.Dispose();
            Img.Dispose();

            return NewImg;
        }
    }
}
