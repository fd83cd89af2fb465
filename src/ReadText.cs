/*
 * Turns an image region into recognised characters by template matching against a base of 16×16
 * grid strings. Recognize first has BlackWhite binarise the image through colour rules, noise and
 * line removal, optional upscaling and smoothing, and split the ink into text-line row ranges and
 * per-glyph boxes. RecognizeTextFunction then scores every box in its own task with TaskRecognize
 * against the base from LoadSymbolBase, using grids made by ImageToString. Optional passes join a
 * glyph with its right or upper neighbour, split it, or cut it into contours with FindRegion and
 * recognise those again. Results come back as case-insensitive Hashtables that SymbolsToString and
 * SymbolsOffSet turn into text or move, and the base list must stay index-aligned with the pixel
 * counts Recognize builds from it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections;

using System.Text.RegularExpressions;
using BaseSymbolStruct = psClick.Readtext.BaseSymbolStruct;

namespace psClick
{
    /// <summary>
    /// All members are static and the class keeps no mutable fields; the two direction tables below
    /// are only read, so concurrent tasks share them without coordination.
    /// </summary>
    public class ReadText
    {
        /// <summary>
        /// For each direction index in column 0, column 1 gives the index where FindRegion's next
        /// neighbour search begins after a step that way: straight steps (even) restart one index
        /// further clockwise and diagonal steps (odd) two further, so 0→1, 1→3, 2→3 and 7 wraps to
        /// 1. Indices refer to NextDirectionStep.
        /// </summary>
        private static readonly int[,] Direction = { { 0, 1 }, { 1, 3 }, { 2, 3 }, { 3, 5 }, { 4, 5 }, { 5, 7 }, { 6, 7 }, { 7, 1 } };
        /// <summary>
        /// (dx, dy) offsets of the eight neighbours in screen coordinates, where y grows downward:
        /// 0 is straight up and the index rises clockwise, so 2 is right, 4 down, 6 left, and the
        /// odd indices are the diagonals.
        /// </summary>
        private static readonly int[,] NextDirectionStep = { { 0, -1 }, { 1, -1 }, { 1, 0 }, { 1, 1 }, { 0, 1 }, { -1, 1 }, { -1, 0 }, { -1, -1 } };
        /// <summary>
        /// Weight that turns a centre-of-mass distance in grid cells into score points in
        /// TaskRecognize; a combined X plus Y shift of 2 cells costs 12.5 points.
        /// </summary>
        public static readonly float MassRatio = 6.25f;
        /// <summary>
        /// Returns the mean column and row of the dark ('0') cells of a 256-character grid stored
        /// row by row, 16 per row, so index 17 is column 1, row 1. Example: dark cells only at 17
        /// and 18 give (1.5, 1). A string of any other length gives (0, 0), which callers then
        /// compare like any other centre.
        /// </summary>
        public static PointF GetPointCenterMass(string BaseSymbol)
        {
            if (BaseSymbol.Length != 256) return new PointF(0, 0);
            int SumX = 0; int SumY = 0; int Count = 0;
            for (int i = 0; i < 256; i++)
            {
                if (BaseSymbol[i] == '0')
                {
                    // i % 16 is the column and i / 16 the row, the same row-major order
                    // ImageToString writes.
                    SumX += i % 16; 
                    SumY += i / 16; 
                    Count += 1;
                }
            }
            // With no '0' at all, Count is 0 and the float divisions 0f / 0f yield NaN for both
            // coordinates.
            return new PointF((float)SumX / (float)Count, (float)SumY / (float)Count);
        }
        /// <summary>
        /// Splits a binarised glyph image into its separate dark blobs. Each blob is outlined by
        /// walking the non-black pixels that surround it, and only the pixels inside that outline
        /// are copied onto a white cut-out, so parts of neighbouring blobs that reach into its
        /// bounding box are left out. Only an exact value of 0 counts as ink. Every entry also
        /// carries SymbolRect, built from the caller's location and size and identical for all
        /// entries.
        /// </summary>
        public static List<CounturSymbol> FindRegion(Bitmap ImgInput, Point LocationSymbol, int WidthSymbol, int HeightSymbol)
        {
            if (ImgInput.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppRgb & ImgInput.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppArgb)
                ImgInput = ImgInput.Clone(new Rectangle(Point.Empty, ImgInput.Size), System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            // A one-pixel white margin on every side means column 0 is never ink, so the pixel
            // left of any ink pixel exists and can start an outline, and a blob touching the
            // input's edge still has non-black pixels all around it.
            Bitmap Bmp = new Bitmap(ImgInput.Width + 2, ImgInput.Height + 2);
            using (Graphics G = Graphics.FromImage(Bmp))
            {
                G.FillRectangle(Brushes.White, new Rectangle(0, 0, Bmp.Width, Bmp.Height));
                G.DrawImage(ImgInput, 1, 1);
            }

            int w = Bmp.Width, h = Bmp.Height;
            Bitmap ReverseImgonMap = new Bitmap(w, h);
            bool[,] StaticMap = new bool[w, h];
            var rect = new Rectangle(0, 0, w, h);
            var bmpData = Bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, Bmp.PixelFormat);
            IntPtr ptr = bmpData.Scan0;
            // The locked pixels are copied into a managed array so they can be read after
            // UnlockBits.
            int bytes = Math.Abs(bmpData.Stride) * h;
            byte[] rgbValues = new byte[bytes];
            System.Runtime.InteropServices.Marshal.Copy(ptr, rgbValues, 0, bytes);
            Bmp.UnlockBits(bmpData);
            int[,] BmpInt = new int[w, h];
            int WidthHeigh = w * h;
            // Pixels are packed as R + G·256 + B·65536 from the B, G, R, A byte order, so black is
            // 0 and white 0xFFFFFF; the i * 4 indexing assumes rows carry no padding, which holds
            // at four bytes per pixel.
            for (int i = 0; i < WidthHeigh; i++)
                BmpInt[i % w, i / w] = rgbValues[(i * 4) + 2] + (rgbValues[(i * 4) + 1] << 8) + (rgbValues[i * 4] << 16);
            // Contours in the order their first ink pixel is met: by top row first, then from left
            // to right.
            List<CounturSymbol> InputList = new List<CounturSymbol>();
            #region Trace
            // xT2 is the candidate start pixel and xT2 + 1 the pixel tested for ink, so xT2 begins
            // at -1 in order to test column 0.
            for (int yT2 = 0; yT2 < h; yT2++)
            {
                int xT2 = -1;
                while (xT2 < w - 1)
                {
                    // ContourSymbol collects the outline points and CountPointContour mirrors its
                    // length, used to reach the last point.
                    List<Point> ContourSymbol = new List<Point>();
                    int CountPointContour = 0;
                    if (BmpInt[xT2 + 1, yT2] != 0)
                    {
                        xT2++;
                        continue;
                    }
                    // An ink pixel already marked in StaticMap lies inside an earlier outline,
                    // such as the rest of a stroke already traced or a pixel inside one of its
                    // holes, and must not start a second trace. The test only runs while InputList
                    // has entries, which is also the only time StaticMap can hold marks.
                    bool ContinueTrace = false;
                    int CountInputList = InputList.Count();
                    for (int i = 0; i < CountInputList; i++)
                    {
                        if (StaticMap[xT2 + 1, yT2])
                        {
                            ContinueTrace = true;
                            break;
                        }
                    }
                    if (ContinueTrace)
                    {
                        xT2++;
                        continue;
                    }

                    // The outline starts on the non-black pixel just left of the found ink pixel.
                    ContourSymbol.Add(new Point(xT2, yT2));
                    CountPointContour++;

                    // Step is the direction of the last move; starting as if the previous move
                    // went right (2) makes the first search begin at 3, down-right.
                    int Step = 2;
                    bool Process = false;
                    int IndexDirAngle = Direction[Step, 1];
                    while (!Process)
                    {
                        Process = false;
                        // Tries the eight neighbours starting at IndexDirAngle and turning
                        // counter-clockwise (falling index mod 8). Example: IndexDirAngle 3 gives
                        // i1 from 11 down to 4, that is directions 3, 2, 1, 0, 7, 6, 5, 4, and the
                        // first in-bounds non-black pixel is taken.
                        for (int i1 = IndexDirAngle + 8; i1 > IndexDirAngle; i1--)
                        {
                            int NewRangeY = ContourSymbol[CountPointContour - 1].Y + NextDirectionStep[i1 % 8, 1];
                            int NewRangeX = ContourSymbol[CountPointContour - 1].X + NextDirectionStep[i1 % 8, 0];
                            if ((NewRangeY < 0) || (NewRangeX < 0) || (NewRangeY >= h) || (NewRangeX >= w))
                                continue;
                            // Only non-black pixels can be outline points, so the walk stays on
                            // the background hugging the blob.
                            if (BmpInt[NewRangeX, NewRangeY] != 0)
                            {
                                // A diagonal move is taken only when the straight neighbour at
                                // direction i1 - 1 is also in bounds and non-black, so the outline
                                // cannot cut diagonally past an ink pixel at that corner. NewTestX
                                // carries the row and NewTestY the column, matching their bounds
                                // checks against h and w.
                                if (i1 % 2 == 1)
                                {
                                    int NewTestX = ContourSymbol[CountPointContour - 1].Y + NextDirectionStep[(i1 - 1) % 8, 1];
                                    int NewTestY = ContourSymbol[CountPointContour - 1].X + NextDirectionStep[(i1 - 1) % 8, 0];
                                    if ((NewTestX < 0) || (NewTestY < 0) || (NewTestX >= h) || (NewTestY >= w) || BmpInt[NewTestY, NewTestX] == 0)
                                        continue;
                                }
                                ContourSymbol.Add(new Point(NewRangeX, NewRangeY));
                                CountPointContour++;

                                // The walk ends on returning to the start pixel, which is then
                                // listed both first and last.
                                if (NewRangeY == ContourSymbol[0].Y && NewRangeX == ContourSymbol[0].X)
                                {
                                    Process = true;
                                    break;
                                }
                                // The next search starts from Direction's entry for this move;
                                // after a move right (2) it begins at 3, after a move down-right
                                // (3) at 5.
                                Step = (i1 % 8);
                                IndexDirAngle = Direction[Step, 1];
                                break;
                            }
                        }
                    }

                    // Bounding box of the outline. As the outline runs on the pixels around the
                    // blob, the blob spans MinX + 1 to MaxX - 1: ink in columns 5 to 7 gives an
                    // outline from 4 to 8 and a cut-out width of 8 - 4 - 1 = 3.
                    int MinX = 9999, MinY = 9999, MaxX = 0, MaxY = 0;
                    for (int i = 0; i < CountPointContour; i++)
                    {
                        if (ContourSymbol[i].X < MinX)
                            MinX = ContourSymbol[i].X;
                        if (ContourSymbol[i].Y < MinY)
                            MinY = ContourSymbol[i].Y;
                        if (ContourSymbol[i].X > MaxX)
                            MaxX = ContourSymbol[i].X;
                        if (ContourSymbol[i].Y > MaxY)
                            MaxY = ContourSymbol[i].Y;
                    }

                    // TracePath is the outline shifted so the blob's first column and row land at
                    // 0 (outline points sit at -1) and is used to clip the cut-out; SymbolTrace
                    // keeps padded-image coordinates for the returned path and for marking
                    // StaticMap. Each point goes in as a zero-length line, and the path joins
                    // consecutive segments of a figure, so the points form one polygon.
                    using (GraphicsPath TracePath = new GraphicsPath())
                    {
                        GraphicsPath SymbolTrace = new GraphicsPath();
                        for (int i = 0; i < CountPointContour; i++)
                        {
                            TracePath.AddLine(ContourSymbol[i].X - MinX - 1, ContourSymbol[i].Y - MinY - 1, ContourSymbol[i].X - MinX - 1, ContourSymbol[i].Y - MinY - 1);
                            SymbolTrace.AddLine(ContourSymbol[i].X, ContourSymbol[i].Y, ContourSymbol[i].X, ContourSymbol[i].Y);
                        }

                        using (Graphics G = Graphics.FromImage(Bmp))
                        {
                            // The cut-out has the blob's own size. Filling white, clipping to the
                            // outline and drawing the padded image shifted by the outline corner
                            // plus one copies only the pixels enclosed by the outline.
                            using (Bitmap ImageSymbolPath = new Bitmap(MaxX - MinX - 1, MaxY - MinY - 1))
                            {
                                using (Graphics G2 = Graphics.FromImage(ImageSymbolPath))
                                {
                                    G2.FillRectangle(Brushes.White, new Rectangle(0, 0, ImageSymbolPath.Width, ImageSymbolPath.Height));
                                    G2.SetClip(TracePath);
                                    G2.DrawImage(Bmp, new Point(-MinX - 1, -MinY - 1));
                                }
                                RectangleF SymbolTraceRect = SymbolTrace.GetBounds();
                                // ImageSymbol is a clone because ImageSymbolPath is disposed when
                                // this using block ends; the clone and SymbolTrace go to the
                                // caller, which disposes them. RectangleSymbol is the blob box in
                                // padded coordinates, the outline bounds moved in by one on the
                                // left and top and shrunk by one, so subtracting 1 gives
                                // input-image coordinates.
                                InputList.Add(new CounturSymbol()
                                {
                                    ImageSymbol = (Bitmap)ImageSymbolPath.Clone(),
                                    GraphicsPathSymbol = SymbolTrace,
                                    RectangleSymbol = new Rectangle((int)SymbolTraceRect.X + 1, (int)SymbolTraceRect.Y + 1, (int)SymbolTraceRect.Width - 1, (int)SymbolTraceRect.Height - 1),
                                    SymbolRect = new Rectangle(LocationSymbol, new Size(WidthSymbol, HeightSymbol))
                                });
                            }

                        }

                        // Paints the area enclosed by this outline white on ReverseImgonMap, which
                        // starts as transparent black and is never cleared, then marks its white
                        // pixels in StaticMap; the map thus holds the insides of every outline
                        // traced so far.
                        using (Graphics G2 = Graphics.FromImage(ReverseImgonMap))
                        {
                            G2.SetClip(SymbolTrace);
                            G2.FillRectangle(Brushes.White, new Rectangle(0, 0, w, h));
                        }
                        // ReverseImgonMap has the padded size, so the same w·h indexing and
                        // packing apply when it is read back.
                        rect = new Rectangle(0, 0, w, h);
                        bmpData = ReverseImgonMap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, ReverseImgonMap.PixelFormat);
                        ptr = bmpData.Scan0;
                        bytes = Math.Abs(bmpData.Stride) * h;
                        rgbValues = new byte[bytes];
                        System.Runtime.InteropServices.Marshal.Copy(ptr, rgbValues, 0, bytes);
                        ReverseImgonMap.UnlockBits(bmpData);
                        for (int i = 0; i < WidthHeigh; i++)
                        {
                            // Only the R, G and B bytes are compared; alpha is ignored.
                            if ((rgbValues[(i * 4) + 2] + (rgbValues[(i * 4) + 1] << 8) + (rgbValues[i * 4] << 16)) == 16777215)
                            {
                                StaticMap[i % w, i / w] = true;
                            }
                        }
                    }
                    xT2++;
                }
            }
            #endregion
            // The returned entries own their images and paths; only the two padded work bitmaps
            // are freed here.
            if (Bmp != null) Bmp.Dispose();
            if (ReverseImgonMap != null) ReverseImgonMap.Dispose();
            return InputList;
        }
        /// <summary>
        /// Lays the images left to right on one white strip, top-aligned, with a 10-pixel gap after
        /// each, and appends each image's rectangle and left X to the two lists in order. Example:
        /// widths 5 and 8 give a 33-pixel strip with images at X 0 and 15. NewImg is replaced by a
        /// new bitmap; the one caller skips empty lists, which would ask the Bitmap constructor for
        /// a zero width.
        /// </summary>
        public static void CreateBitmapFromList(List<Bitmap> ListImage, ref Bitmap NewImg, List<Rectangle> SymbolPosCopy, List<int> SymbolPosOutPutCopy2)
        {
            int Buf = 0, Height = 0;
            for (int i = 0; i < ListImage.Count; i++)
            {
                Buf += ListImage[i].Width + 10;
                if (ListImage[i].Height > Height)
                    Height = ListImage[i].Height;
            }
            NewImg = new Bitmap(Buf, Height);
            int PosX = 0;
            using (Graphics G = Graphics.FromImage(NewImg))
            {
                G.FillRectangle(Brushes.White, 0, 0, NewImg.Width, NewImg.Height);
                for (int i = 0; i < ListImage.Count; i++)
                {
                    SymbolPosCopy.Add(new Rectangle(PosX, 0, ListImage[i].Width, ListImage[i].Height));
                    G.DrawImage(ListImage[i], new Point(PosX, 0));
                    SymbolPosOutPutCopy2.Add(PosX);
                    PosX += ListImage[i].Width + 10;
                }
            }
        }

        /// <summary>
        /// Reads a base file of fixed 265-byte records: one type byte, a 4-byte symbol code, a
        /// 4-byte float ratio that TaskRecognize compares with a box's width / height, and 256 grid
        /// bytes. Each entry also gets the grid's centre of mass, stored in DiffRatio. A missing
        /// file throws from the FileStream constructor.
        /// </summary>
        public static List<BaseSymbolStruct> LoadSymbolBase(string PathToBase)
        {
            var ReadBaseSymbol = new List<BaseSymbolStruct>();
            using (var BaseStream = new System.IO.FileStream(PathToBase, System.IO.FileMode.Open))
            {
                while (true)
                {
                    // At end of file ReadByte returns -1, and the loop stops because the following
                    // 4-byte read comes up short.
                    int Type = BaseStream.ReadByte();
                    byte[] TextSymbol = new byte[4];
                    int Reads = BaseStream.Read(TextSymbol, 0, TextSymbol.Length);
                    if (Reads != 4)
                    {
                        break;
                    }
                    byte[] TextRatio = new byte[4];
                    BaseStream.Read(TextRatio, 0, TextRatio.Length);
                    byte[] TextImage = new byte[256];
                    BaseStream.Read(TextImage, 0, TextImage.Length);
                    // For ASCII bytes such as '0' and '1' each byte decodes to one character,
                    // keeping the 256-character grid that GetPointCenterMass and the scoring loops
                    // index.
                    var MassCentre = GetPointCenterMass(Encoding.Default.GetString(TextImage));
                    ReadBaseSymbol.Add(new BaseSymbolStruct()
                    {
                        TypeSymbol = Type,
                        Symbol = Convert.ToChar(BitConverter.ToInt32(TextSymbol, 0)),
                        Ratio = BitConverter.ToSingle(TextRatio, 0),
                        Image = Encoding.Default.GetString(TextImage),
                        DiffRatio = MassCentre
                    });
                }
                // Sorted by ratio, largest first. TaskRecognize keeps the first candidate among
                // equal scores (strict >), so this order settles ties; List.Sort isn't stable, so
                // entries with equal ratios may end up in any order.
                ReadBaseSymbol.Sort((x, y) =>
                {
                    if (x.Ratio > y.Ratio) return -1;
                    else if (x.Ratio == y.Ratio) return 0;
                    else return 1;
                });
            }
            return ReadBaseSymbol;
        }
        /// <summary>
        /// Shrinks rect vertically to the rows of OutputTmp that hold ink, a pixel whose red byte
        /// is 0; X and Width are left alone. Example: a 10-row rect with ink only in rows 2 to 6
        /// gets Y + 2 and Height 10 - 2 - 3 = 5. With no ink at all rect is unchanged, and a rect
        /// without width or height returns at once. rect must lie inside OutputTmp, and OutputTmp
        /// must have four bytes per pixel.
        /// </summary>
        public static void NewSymbolSizeCalculate(ref Rectangle rect, Bitmap OutputTmp)
        {
            if (rect.Width < 1 | rect.Height < 1) return;
            Bitmap BmpTmp = OutputTmp.Clone(rect, OutputTmp.PixelFormat);
            int sizeX = BmpTmp.Width;
            int sizeY = BmpTmp.Height;

            var rectTmp = new Rectangle(0, 0, sizeX, sizeY);
            var bmpDataTmp = BmpTmp.LockBits(rectTmp, System.Drawing.Imaging.ImageLockMode.ReadWrite, BmpTmp.PixelFormat);
            IntPtr ptr = bmpDataTmp.Scan0;
            int bytesTmp = Math.Abs(bmpDataTmp.Stride) * sizeY;
            byte[] rgbValues = new byte[bytesTmp];
            System.Runtime.InteropServices.Marshal.Copy(ptr, rgbValues, 0, bytesTmp);
            BmpTmp.UnlockBits(bmpDataTmp);
            BmpTmp.Dispose();

            int[,] BmpIntTmp = new int[sizeX, sizeY];
            int sizeXY = sizeX * sizeY;
            int CountTmp;
            // Only the red byte is kept per pixel, since that alone decides ink here.
            for (int i = 0; i < sizeXY; i++)
                BmpIntTmp[i % sizeX, i / sizeX] = rgbValues[(i * 4) + 2];
            CountTmp = 0;
            for (int Y = 0; Y < sizeY; Y++)
            {
                bool Break = false;
                for (int X = 0; X < sizeX; X++)
                {
                    if (BmpIntTmp[X, Y] == 0)
                    {
                        Break = true;
                        break;
                    }
                }
                if (Break)
                {
                    // CountTmp is the index of the first ink row, so the number of blank rows
                    // above it.
                    CountTmp = Y; break;
                }
            }
            rect.Y += CountTmp;
            rect.Height -= CountTmp;

            CountTmp = 0;
            // Counts blank rows from the bottom: a last ink row of 6 in 10 rows gives 10 - 1 - 6 =
            // 3.
            for (int Y = sizeY - 1; Y > -1; Y--)
            {
                bool Break = false;
                for (int X = 0; X < sizeX; X++)
                {
                    if (BmpIntTmp[X, Y] == 0)
                    {
                        Break = true;
                        break;
                    }
                }
                if (Break)
                {
                    CountTmp = sizeY - 1 - Y; break;
                }
            }
            rect.Height -= CountTmp;
        }
        /// <summary>
        /// Recognises one glyph box and returns the symbols it yields. It always scores the plain
        /// crop (PlusPos1, OutputTmp) against every base entry of the enabled types, and may
        /// replace that with a join with the next glyph (PlusPos2, PlusPos3), a join with the glyph
        /// above (PlusPos4, PlusPos5) or a split of the full image (OutputTmp6). BaseSymbol and
        /// allPixels must be index-aligned; the lists shared by all tasks are only read. Every
        /// bitmap passed in is disposed here, and OutputTmp must not be null.
        /// </summary>
        static List<Symbols> TaskRecognize(bool TypeRusChecked, bool TypeEnChecked, bool TypeNumChecked, bool TypeOtherChecked,
            int SmoothingLevel, int ScrollIntellect_Value,
            int ScrollIntellectAccuracy_Value,
            bool CheckIntellectMergeChecked, bool CheckIntellectMergeUpChecked,
            bool CheckIntellectSplitChecked, bool CheckIntellectVersion,
            List<BaseSymbolStruct> BaseSymbol, int NumberSymbol,
            Rectangle PlusPos1, Bitmap OutputTmp,
            Rectangle PlusPos2, Bitmap OutputTmp2,
            Rectangle PlusPos3, Bitmap OutputTmp3,
            Rectangle PlusPos4, Bitmap OutputTmp4,
            Rectangle PlusPos5, Bitmap OutputTmp5,
            Bitmap OutputTmp6,
            bool checkBoxSkipSymbolsChecked,
            int TextBoxSkipText,
            bool CheckIntellectThroughPixel,
            List<AllPixel> allPixels,
            List<Rectangle> SymbolPos, Size MinSize,
            List<char> ListDoubleSymbols)
        {
            // Filled only by a split attempt.
            List<Symbols> ReturnList = new List<Symbols>();

            // The plain crop as a 256-character grid, the same form as base entries.
            string Input = ImageToString(OutputTmp);
            // Best scores so far, in percent: 1 plain crop, 2 joined with the next glyph, 3 next
            // glyph alone, 4 joined with the glyph above, 5 upper glyph alone. The formula can't
            // go below about -388 (pixel term -100, aspect penalty under 100, mass penalty at most
            // 30 cells · 6.25), so any finite score beats -999.
            float PercentSame1 = -999, PercentSame2 = -999, PercentSame3 = -999, PercentSame4 = -999, PercentSame5 = -999;
            char Sym1 = ' ', Sym2 = ' ', Sym3 = ' ';
            // Chooses the output: 0 plain, 1 joined with next, 2 split, 3 joined with above; the
            // same numbers become each result's TypeSymbol.
            int TakesSymbol = 0;
            // Slider values are percents, so 70 becomes 0.7. HandInt is the score below which a
            // split is tried, AccuracyIntellet the least score a join must reach.
            float HandInt = ((float)ScrollIntellect_Value / 100f);
            float AccuracyIntellet = ((float)ScrollIntellectAccuracy_Value / 100f);
            int CountList = ListDoubleSymbols.Count;
            int CountBaseSimbol = BaseSymbol.Count;
            float TBoxSkipTextN = Convert.ToSingle(TextBoxSkipText) / 100f;
            #region Find on Base
            // Centre of mass of the input grid, compared with the centre stored for each base
            // entry.
            var PointsCenterInputBitmap = GetPointCenterMass(Input);
            for (int i = 0; i < CountBaseSimbol; i++)
            {
                bool BeakControl = false;
                // An entry is scored only if its type's checkbox is set; with all four clear
                // nothing is scored, Sym1 stays ' ' and the reported Percent is -9.99.
                if (TypeRusChecked && BaseSymbol[i].TypeSymbol == (int)Constants.SymbolTypes.Rus)
                    BeakControl = true;
                if (TypeEnChecked && BaseSymbol[i].TypeSymbol == (int)Constants.SymbolTypes.En)
                    BeakControl = true;
                if (TypeNumChecked && BaseSymbol[i].TypeSymbol == (int)Constants.SymbolTypes.Num)
                    BeakControl = true;
                if (TypeOtherChecked && BaseSymbol[i].TypeSymbol == (int)Constants.SymbolTypes.Other)
                    BeakControl = true;
                if (!BeakControl)
                    continue;
                float DiffRatio;
                // VstupRatio is the crop's width / height, and DiffRatio the larger of it and the
                // base ratio over the smaller, so at least 1. Example: 0.5 against 0.6 gives 1.2.
                float VstupRatio = ((float)PlusPos1.Width / (float)PlusPos1.Height);
                if (VstupRatio > BaseSymbol[i].Ratio)
                    DiffRatio = VstupRatio / BaseSymbol[i].Ratio;
                else
                    DiffRatio = BaseSymbol[i].Ratio / VstupRatio;

                // Sum of the X and Y distances between the two centres in grid cells, times
                // MassRatio: centres (7, 8) and (7.4, 8.4) are 0.8 cells apart and cost 5 points.
                float ResolutionMass = ((Math.Abs(BaseSymbol[i].DiffRatio.X - PointsCenterInputBitmap.X) 
                    + Math.Abs(BaseSymbol[i].DiffRatio.Y - PointsCenterInputBitmap.Y)) * MassRatio);
                // The pixel term below is at most 100, since matched dark cells can't exceed all
                // dark cells and the subtracted light-cell term is never negative, so 100 /
                // DiffRatio - ResolutionMass is the best score this entry can reach. TextPerc is
                // that bound as a fraction; entries whose bound is under the skip threshold are
                // not compared cell by cell.
                if (checkBoxSkipSymbolsChecked)
                {
                    float CalculateDiffRatio;
                    if (BaseSymbol[i].Ratio > VstupRatio)
                        CalculateDiffRatio = BaseSymbol[i].Ratio / VstupRatio;
                    else
                        CalculateDiffRatio = VstupRatio / BaseSymbol[i].Ratio;
                    float TextPerc = (100f - (100f - (100f / CalculateDiffRatio)) - ResolutionMass) / 100f;
                    if (TextPerc < TBoxSkipTextN)
                        continue;
                }

                // allPixels[i] holds the dark and light cell counts of BaseSymbol[i], computed
                // once in Recognize.
                int SumAllBlack = allPixels[i].AllBlack;
                int SumAllWhite = allPixels[i].AllWhite;
                int SumBlack = 0; int SumWhite = 0;
                string TextTmpBase = BaseSymbol[i].Image;
                // SumBlack counts cells dark in both grids, SumWhite cells light in both.
                for (int CounterChars = 0; CounterChars < 256; CounterChars++)
                {
                    if (Input[CounterChars] == '0')
                    {
                        if (TextTmpBase[CounterChars] == '0') SumBlack++;
                    }
                    else
                    {
                        if (TextTmpBase[CounterChars] != '0') SumWhite++;
                    }
                }
                // 100 - (100 - x) is x, the share of the base's dark cells that are also dark in
                // the input. From it come off the share of the base's light cells that are dark in
                // the input, the aspect penalty 100 - 100 / DiffRatio and the mass penalty.
                // Example: 90 of 100 dark and 150 of 156 light cells matched give 90 - 3.85 =
                // 86.15; DiffRatio 1.2 takes 16.67 and a 0.8-cell shift 5, leaving 64.48.
                float TDifferensSum1 = 100f - (100f - ((SumBlack * 100f) / SumAllBlack));
                if (SumAllWhite > 0)
                    TDifferensSum1 -= 100f - ((SumWhite * 100f) / SumAllWhite);
                float PercentSame = TDifferensSum1 - (100f - (100f / DiffRatio)) - ResolutionMass;
                // Strict >, so on equal scores the earlier base entry wins.
                if (PercentSame > PercentSame1)
                {
                    PercentSame1 = PercentSame;
                    Sym1 = BaseSymbol[i].Symbol;
                }
            }
            #endregion
            #region Only Up Down (:)
            if (CheckIntellectMergeChecked)
            {
                // Tried only when a next box exists, was cropped (PlusPos3 set) and its top lies
                // above this box's bottom. Example: this box at Y 20 with height 12 and the next
                // at Y 15 qualify, since 15 < 32.
                if (PlusPos3 != Rectangle.Empty && NumberSymbol + 1 < SymbolPos.Count &&
                    SymbolPos[NumberSymbol + 1].Y < (SymbolPos[NumberSymbol].Y + SymbolPos[NumberSymbol].Height))
                {
                    #region Input 
                    // TextTmp1 is the box joined with the next glyph, TextTmp2 the next glyph
                    // alone.
                    string TextTmp1 = ImageToString(OutputTmp2);
                    string TextTmp2 = ImageToString(OutputTmp3);
                    #endregion
                    if (TextTmp1.Length > 0)
                    {
                        var PointsCenterInputBitmap1 = GetPointCenterMass(TextTmp1);
                        PointF PointsCenterInputBitmap2 = GetPointCenterMass(TextTmp2);
                        for (int i = 0; i < CountBaseSimbol; i++)
                        {
                            bool BeakControl = false;
                            if (TypeRusChecked && BaseSymbol[i].TypeSymbol == (int)Constants.SymbolTypes.Rus)
                                BeakControl = true;
                            if (TypeEnChecked && BaseSymbol[i].TypeSymbol == (int)Constants.SymbolTypes.En)
                                BeakControl = true;
                            if (TypeNumChecked && BaseSymbol[i].TypeSymbol == (int)Constants.SymbolTypes.Num)
                                BeakControl = true;
                            if (TypeOtherChecked && BaseSymbol[i].TypeSymbol == (int)Constants.SymbolTypes.Other)
                                BeakControl = true;
                            // When ListDoubleSymbols has entries, only those characters can result
                            // from a join.
                            if (CountList > 0)
                                if (!ListDoubleSymbols.Contains(BaseSymbol[i].Symbol))
                                    BeakControl = false;
                            if (!BeakControl)
                                continue;
                            float DiffRatio;
                            // Aspect ratio of the joined box, used for its aspect penalty and skip
                            // bound.
                            float VstupRatio = ((float)PlusPos2.Width / (float)PlusPos2.Height);
                            if (VstupRatio > BaseSymbol[i].Ratio)
                                DiffRatio = VstupRatio / BaseSymbol[i].Ratio;
                            else
                                DiffRatio = BaseSymbol[i].Ratio / VstupRatio;
                            float ResolutionMass1 = ((Math.Abs(BaseSymbol[i].DiffRatio.X - PointsCenterInputBitmap1.X) + Math.Abs(BaseSymbol[i].DiffRatio.Y - PointsCenterInputBitmap1.Y)) * MassRatio);
                            if (checkBoxSkipSymbolsChecked)
                            {
                                float CalculateDiffRatio;
                                if (BaseSymbol[i].Ratio > VstupRatio)
                                    CalculateDiffRatio = BaseSymbol[i].Ratio / VstupRatio;
                                else
                                    CalculateDiffRatio = VstupRatio / BaseSymbol[i].Ratio;
                                float TextPerc = (100f - (100f - (100f / CalculateDiffRatio)) - ResolutionMass1) / 100f;
                                if (TextPerc < TBoxSkipTextN)
                                    continue;
                            }
                            // Same cell score as for the plain crop, applied to the joined grid.
                            int SumAllBlack = allPixels[i].AllBlack;
                            int SumAllWhite = allPixels[i].AllWhite;
                            int SumBlack = 0; int SumWhite = 0;
                            string TextTmpBase = BaseSymbol[i].Image;
                            for (int CounterChars = 0; CounterChars < 256; CounterChars++)
                            {
                                if (TextTmp1[CounterChars] == '0')
                                {
                                    if (TextTmpBase[CounterChars] == '0') SumBlack++;
                                }
                                else
                                {
                                    if (TextTmpBase[CounterChars] != '0') SumWhite++;
                                }
                            }
                            float TDifferensSum2 = 100f - (100f - ((SumBlack * 100f) / SumAllBlack));
                            if (SumAllWhite > 0)
                                TDifferensSum2 -= 100f - (((SumWhite) * 100f) / SumAllWhite);
                            float PercentSame = TDifferensSum2 - (100f - (100f / DiffRatio)) - ResolutionMass1;
                            if (PercentSame > PercentSame2)
                            {
                                PercentSame2 = PercentSame;
                                Sym2 = BaseSymbol[i].Symbol;
                            }

                            // The next glyph alone is scored the same way but without the skip
                            // filter, and only its best score is kept.
                            float DiffRatio2;
                            float VstupRatio2 = ((float)PlusPos3.Width / (float)PlusPos3.Height);
                            if (VstupRatio2 > BaseSymbol[i].Ratio)
                                DiffRatio2 = VstupRatio2 / BaseSymbol[i].Ratio;
                            else
                                DiffRatio2 = BaseSymbol[i].Ratio / VstupRatio2;
                            int SumAllBlack2 = allPixels[i].AllBlack;
                            int SumAllWhite2 = allPixels[i].AllWhite;
                            int SumBlack2 = 0; int SumWhite2 = 0;
                            for (int CounterChars = 0; CounterChars < 256; CounterChars++)
                            {
                                if (TextTmp2[CounterChars] == '0')
                                {
                                    if (TextTmpBase[CounterChars] == '0') SumBlack2++;
                                }
                                else
                                {
                                    if (TextTmpBase[CounterChars] != '0') SumWhite2++;
                                }
                            }
                            float TDifferensSum3 = 100f - (100f - ((SumBlack2 * 100f) / SumAllBlack2));
                            if (SumAllWhite > 0)
                                TDifferensSum3 -= 100f - (((SumWhite2) * 100f) / SumAllWhite2);
                            float ResolutionMass2 = ((Math.Abs(BaseSymbol[i].DiffRatio.X - PointsCenterInputBitmap2.X) + Math.Abs(BaseSymbol[i].DiffRatio.Y - PointsCenterInputBitmap2.Y)) * MassRatio);
                            float PercentSameDown = TDifferensSum3 - (100f - (100f / DiffRatio2)) - ResolutionMass2;
                            if (PercentSameDown > PercentSame3)
                            {
                                PercentSame3 = PercentSameDown;
                            }
                        }
                        // The join wins when its score beats the mean of the two separate best
                        // scores and reaches the accuracy setting. Example: 60 for this glyph, 50
                        // for the next, 70 joined and accuracy 0.65: 70 > 55 and 0.70 >= 0.65, so
                        // the joined symbol replaces the plain one.
                        if ((PercentSame2 > (PercentSame1 + PercentSame3) / 2f) && (PercentSame2 / 100f >= AccuracyIntellet))
                        {
                            TakesSymbol = 1;
                            PercentSame1 = PercentSame2;
                            Sym1 = Sym2;
                        }
                    }
                }
            }
            #endregion
            #region Only Top Down (%)
            // Join with a glyph on the line above, as built by SymbolSize mode 5; PlusPos5 is that
            // upper glyph alone and stays empty when none was found.
            if (CheckIntellectMergeUpChecked)
            {
                if (PlusPos5 != Rectangle.Empty)
                {
                    #region Input 
                    string TextTmp1 = ImageToString(OutputTmp4);
                    string TextTmp2 = ImageToString(OutputTmp5);
                    #endregion
                    if (TextTmp1.Length > 0)
                    {
                        var PointsCenterInputBitmap1 = GetPointCenterMass(TextTmp1);
                        var PointsCenterInputBitmap2 = GetPointCenterMass(TextTmp2);
                        for (int i = 0; i < CountBaseSimbol; i++)
                        {
                            bool BeakControl = false;
                            if (TypeRusChecked && BaseSymbol[i].TypeSymbol == (int)Constants.SymbolTypes.Rus)
                                BeakControl = true;
                            if (TypeEnChecked && BaseSymbol[i].TypeSymbol == (int)Constants.SymbolTypes.En)
                                BeakControl = true;
                            if (TypeNumChecked && BaseSymbol[i].TypeSymbol == (int)Constants.SymbolTypes.Num)
                                BeakControl = true;
                            if (TypeOtherChecked && BaseSymbol[i].TypeSymbol == (int)Constants.SymbolTypes.Other)
                                BeakControl = true;
                            if (CountList > 0)
                                if (!ListDoubleSymbols.Contains(BaseSymbol[i].Symbol))
                                    BeakControl = false;
                            if (!BeakControl)
                                continue;
                            float DiffRatio;
                            // Aspect ratio of the box joined with the upper glyph.
                            float VstupRatio = ((float)PlusPos4.Width / (float)PlusPos4.Height);
                            if (VstupRatio > BaseSymbol[i].Ratio)
                                DiffRatio = VstupRatio / BaseSymbol[i].Ratio;
                            else
                                DiffRatio = BaseSymbol[i].Ratio / VstupRatio;
                            float ResolutionMass1 = ((Math.Abs(BaseSymbol[i].DiffRatio.X - PointsCenterInputBitmap1.X) + Math.Abs(BaseSymbol[i].DiffRatio.Y - PointsCenterInputBitmap1.Y)) * MassRatio);
                            if (checkBoxSkipSymbolsChecked)
                            {
                                float CalculateDiffRatio;
                                if (BaseSymbol[i].Ratio > VstupRatio)
                                    CalculateDiffRatio = BaseSymbol[i].Ratio / VstupRatio;
                                else
                                    CalculateDiffRatio = VstupRatio / BaseSymbol[i].Ratio;
                                float TextPerc = (100f - (100f - (100f / CalculateDiffRatio)) - ResolutionMass1) / 100f;
                                if (TextPerc < TBoxSkipTextN)
                                    continue;
                            }
                            int SumAllBlack = allPixels[i].AllBlack;
                            int SumAllWhite = allPixels[i].AllWhite;
                            int SumBlack = 0; int SumWhite = 0;
                            string TextTmpBase = BaseSymbol[i].Image;
                            for (int CounterChars = 0; CounterChars < 256; CounterChars++)
                            {
                                if (TextTmp1[CounterChars] == '0')
                                {
                                    if (TextTmpBase[CounterChars] == '0') SumBlack++;
                                }
                                else
                                {
                                    if (TextTmpBase[CounterChars] != '0') SumWhite++;
                                }
                            }
                            float TDifferensSum2 = 100f - (100f - ((SumBlack * 100f) / SumAllBlack));
                            if (SumAllWhite > 0)
                                TDifferensSum2 -= 100f - (((SumWhite) * 100f) / SumAllWhite);
                            float PercentSame = TDifferensSum2 - (100f - (100f / DiffRatio)) - ResolutionMass1;
                            if (PercentSame > PercentSame4)
                            {
                                PercentSame4 = PercentSame;
                                Sym3 = BaseSymbol[i].Symbol;
                            }

                            float DiffRatio2;
                            // The upper glyph alone, scored only for the comparison below.
                            float VstupRatio2 = ((float)PlusPos5.Width / (float)PlusPos5.Height);
                            if (VstupRatio2 > BaseSymbol[i].Ratio)
                                DiffRatio2 = VstupRatio2 / BaseSymbol[i].Ratio;
                            else
                                DiffRatio2 = BaseSymbol[i].Ratio / VstupRatio2;
                            int SumAllBlack2 = allPixels[i].AllBlack;
                            int SumAllWhite2 = allPixels[i].AllWhite;
                            int SumBlack2 = 0; int SumWhite2 = 0;
                            for (int CounterChars = 0; CounterChars < 256; CounterChars++)
                            {
                                if (TextTmp2[CounterChars] == '0')
                                {
                                    if (TextTmpBase[CounterChars] == '0') SumBlack2++;
                                }
                                else
                                {
                                    if (TextTmpBase[CounterChars] != '0') SumWhite2++;
                                }
                            }
                            float TDifferensSum3 = 100f - (100f - ((SumBlack2 * 100f) / SumAllBlack2));
                            if (SumAllWhite > 0)
                                TDifferensSum3 -= 100f - (((SumWhite2) * 100f) / SumAllWhite2);
                            float ResolutionMass2 = ((Math.Abs(BaseSymbol[i].DiffRatio.X - PointsCenterInputBitmap2.X) + Math.Abs(BaseSymbol[i].DiffRatio.Y - PointsCenterInputBitmap2.Y)) * MassRatio);
                            float PercentSameDown = TDifferensSum3 - (100f - (100f / DiffRatio2)) - ResolutionMass2;
                            if (PercentSameDown > PercentSame5)
                            {
                                PercentSame5 = PercentSameDown;
                            }
                        }
                        // Same test as for the right-hand join, but PercentSame1 already holds the
                        // joined-with-next score if that join won; a winning upward join then
                        // replaces it, so this check has the last word.
                        if ((PercentSame4 > (PercentSame1 + PercentSame5) / 2f) && (PercentSame4 / 100f >= AccuracyIntellet))
                        {
                            TakesSymbol = 3;
                            PercentSame1 = PercentSame4;
                            Sym1 = Sym3;
                        }
                    }
                }
            }
            #endregion
            #region Intellect = Split
            // A split is tried only when the best score is under HandInt and no join was accepted.
            // It is kept (TakesSymbol 2) when it yields more than one piece and no piece's Percent
            // is below PercentSame1 / 100; otherwise the plain symbol stands and the pieces are
            // dropped.
            if ((PercentSame1 / 100f < HandInt) && (TakesSymbol != 1) && (TakesSymbol != 3))
                if (CheckIntellectSplitChecked)
                {
                    ReturnList = Intellect.SeparateSymbols(NumberSymbol, OutputTmp6, AccuracyIntellet, BaseSymbol, SymbolPos, TypeRusChecked, TypeEnChecked, TypeNumChecked, TypeOtherChecked, SmoothingLevel, CheckIntellectVersion,
                            checkBoxSkipSymbolsChecked, TextBoxSkipText, CheckIntellectThroughPixel, allPixels, MinSize);
                    bool BeakBool = true;
                    for (int i = 0; i < ReturnList.Count; i++)
                        if (ReturnList[i].Percent < PercentSame1 / 100f)
                        { BeakBool = false; break; }
                    if (BeakBool & (ReturnList.Count > 1))
                        TakesSymbol = 2;
                }
            #endregion
            // TaskRecognize owns these bitmaps, so they are freed before the result is built.
            OutputTmp.Dispose();
            if (OutputTmp2 != null) OutputTmp2.Dispose();
            if (OutputTmp3 != null) OutputTmp3.Dispose();
            if (OutputTmp4 != null) OutputTmp4.Dispose();
            if (OutputTmp5 != null) OutputTmp5.Dispose();
            if (OutputTmp6 != null) OutputTmp6.Dispose();
            var ReturnThread = new List<Symbols>();
            // Percent is reported as a fraction (score / 100) and the location and size are those
            // of the box that was scored.
            switch (TakesSymbol)
            {
                case 0:
                    ReturnThread.Add(new Symbols()
                    {
                        Symbol = Sym1,
                        Percent = (PercentSame1 / 100f),
                        Location = new Point(PlusPos1.X, PlusPos1.Y),
                        Width = PlusPos1.Width,
                        Height = PlusPos1.Height,
                        TypeSymbol = 0
                    });
                    break;
                case 1:
                    ReturnThread.Add(new Symbols()
                    {
                        Symbol = Sym2,
                        Percent = (PercentSame2 / 100f),
                        Location = new Point(PlusPos2.X, PlusPos2.Y),
                        Width = PlusPos2.Width,
                        Height = PlusPos2.Height,
                        TypeSymbol = 1
                    });
                    break;
                case 3:
                    ReturnThread.Add(new Symbols()
                    {
                        Symbol = Sym3,
                        Percent = (PercentSame4 / 100f),
                        Location = new Point(PlusPos4.X, PlusPos4.Y),
                        Width = PlusPos4.Width,
                        Height = PlusPos4.Height,
                        TypeSymbol = 3
                    });
                    break;
                // Reached only with TakesSymbol 2; every split piece is copied with TypeSymbol 2.
                default:
                    for (int i = 0; i < ReturnList.Count; i++)
                    {
                        ReturnThread.Add(new Symbols()
                        {
                            Symbol = ReturnList[i].Symbol,
                            Percent = ReturnList[i].Percent,
                            Location = ReturnList[i].Location,
                            Width = ReturnList[i].Width,
                            Height = ReturnList[i].Height,
                            TypeSymbol = 2
                        });
                    }
                    break;
            }
            return ReturnThread;
        }
        /// <summary>
        /// Public entry point. Most int flags are tested against 1 or passed through
        /// Convert.ToBoolean, so 1 means on and 0 off. It binarises img into Output, upscaled by
        /// the smoothing level, refills line with text-line row ranges, recognises every glyph box
        /// and returns one Hashtable per kept symbol with keys Rectangle, Percent, Symbol and
        /// TypeSymbol. Rectangles and line ranges are scaled back to img's size; Output is not.
        /// </summary>
        public static List<Hashtable> Recognize(Bitmap img, int ScrollBarFilter, int ScrollBarR, int ScrollBarG, int ScrollBarB,
            int CheckSmoothing, int ScrollSmoothingLevel, int ScrollSmoothingGaus, int ScrollSmoothingFilter,
            int CheckDeleteLineHorizontal, int ScrollDeleteLineHorizontal, int CheckDeleteLineVertical, int ScrollDeleteLineVertical,
            int CheckRemoveNoise, int ScrollRemoveNoise, int CheckRemoveNoiseLineHorizontal, int ScrollRemoveNoiseHorizontal,
            int CheckRemoveNoiseVertical, int ScrollRemoveNoiseVertical, int CheckInversion, int CheckBoxMergeLines,
            int CheckTypeRus, int CheckTypeEn, int CheckTypeNum, int CheckTypeOther,
            int CheckTextDeviation, int CheckFonDeviation, int ScrollTextDeviation, int ScrollFonDeviation,
            int ScrollIntellect, int ScrollIntellectAccuracy, int CheckIntellectMerge, int CheckIntellectMergeUp,
            int CheckIntellectSplit, int CheckIntellectSplitContour, int CheckIntellectVersion, int CheckIntellectThroughPixel,
            Color[] ColorText2, Color[] ColorFon2, int[] txtColorsChecked, int[] BgColorsChecked,
            List<BaseSymbolStruct> BaseSymbol, bool CheckBoxSkipSymbolsChecked, int TextBoxSkipText,
            ref List<Line> line, ref Bitmap Output, bool WithoutNoise, Size MinSize,
            int CheckBoxSharpnessChecked, int SharpnessInversion, int SharpnessScrollBarR, int SharpnessScrollBarG, int SharpnessScrollBarB,
            int SharpnessRadioButtonNoChange, int SharpnessRadioButtonBlack, int SharpnessRadioButtonWhite,
            int[] TextBoxCore, char[] IntellectListDoubleSymbols)
        {
            // SmoothingLevel is the upscale factor BlackWhite applies; with smoothing off it is
            // forced to 1, so no coordinates need rescaling.
            int SmoothingLevel = ScrollSmoothingLevel;
            var ListDoubleSymbols = new List<char>();
            for (int i = 0; i < IntellectListDoubleSymbols.Length; i++)
                ListDoubleSymbols.Add(IntellectListDoubleSymbols[i]);
            // The three sharpness thresholds and the three background choices travel as arrays;
            // SharpnessFilter reads CoreDeleteFon[1] and [2].
            int[] CoreScrollBar = new int[] { SharpnessScrollBarR, SharpnessScrollBarG, SharpnessScrollBarB };
            int[] CoreDeleteFon = new int[] { SharpnessRadioButtonNoChange, SharpnessRadioButtonBlack, SharpnessRadioButtonWhite };
            if (CheckSmoothing == 0) SmoothingLevel = 1;
            // Only the colours whose checkbox entry is 1 are passed on, in their original order;
            // each checked array must be no longer than its colour array.
            int CountColorText = 0, CountColorFon = 0;
            for (int i = 0; i < txtColorsChecked.Length; i++)
                if (txtColorsChecked[i] == 1) CountColorText++;
            for (int i = 0; i < BgColorsChecked.Length; i++)
                if (BgColorsChecked[i] == 1) CountColorFon++;
            Color[] ColorText = new Color[CountColorText];
            Color[] ColorFon = new Color[CountColorFon];
            int IndexColor = 0;
            for (int i = 0; i < txtColorsChecked.Length; i++)
            {
                if (txtColorsChecked[i] == 1)
                {
                    ColorText[IndexColor] = ColorText2[i];
                    IndexColor++;
                }
            }
            IndexColor = 0;
            for (int i = 0; i < BgColorsChecked.Length; i++)
            {
                if (BgColorsChecked[i] == 1)
                {
                    ColorFon[IndexColor] = ColorFon2[i];
                    IndexColor++;
                }
            }
            var Result = new List<Hashtable>();
            var SymbolPos = new List<Rectangle>();
            // Replaces Output, and clears and refills line and SymbolPos.
            CallBlackWhite(img, ScrollBarFilter, ScrollBarR, ScrollBarG, ScrollBarB,
                CheckSmoothing, SmoothingLevel, ScrollSmoothingGaus, ScrollSmoothingFilter,
                CheckDeleteLineHorizontal, ScrollDeleteLineHorizontal, CheckDeleteLineVertical, ScrollDeleteLineVertical,
                CheckRemoveNoise, ScrollRemoveNoise, CheckRemoveNoiseLineHorizontal, ScrollRemoveNoiseHorizontal, CheckRemoveNoiseVertical, ScrollRemoveNoiseVertical,
                CheckInversion, CheckBoxMergeLines, ColorText, ColorFon, CheckTextDeviation, CheckFonDeviation, ScrollTextDeviation, ScrollFonDeviation,
                ref Output, line, SymbolPos, CheckBoxSharpnessChecked, SharpnessInversion, CoreScrollBar, CoreDeleteFon, TextBoxCore);
            // No glyph box means an empty result, though Output and line were already replaced.
            if (SymbolPos.Count < 1) return Result;
            int CountBaseSimbol = BaseSymbol.Count;
            // Dark and light cell counts per base entry, in BaseSymbol order; TaskRecognize looks
            // them up by the same index.
            var allPixels = new List<AllPixel>();
            for (int i = 0; i < CountBaseSimbol; i++)
            {
                int AllBlack = 0, AllWhite = 0;
                string TextTmpBase = BaseSymbol[i].Image;
                for (int CounterChars = 0; CounterChars < 256; CounterChars++)
                {
                    if (TextTmpBase[CounterChars] == '0') AllBlack++;
                    else AllWhite++;
                }
                allPixels.Add(new AllPixel() { AllBlack = AllBlack, AllWhite = AllWhite });
            }
            // Recognition works on a copy, so Output itself stays as BlackWhite made it for the
            // caller.
            Bitmap OutPutCopy = new Bitmap(Output);
            var ListSymbols = RecognizeTextFunction(OutPutCopy, line, SymbolPos, 0,
                CheckIntellectMerge, CheckIntellectSplit, CheckIntellectMergeUp, CheckIntellectSplitContour,
                CheckTypeRus, CheckTypeEn, CheckTypeNum, CheckTypeOther, SmoothingLevel, ScrollIntellect, ScrollIntellectAccuracy, CheckIntellectVersion, CheckIntellectThroughPixel,
                BaseSymbol, CheckBoxSkipSymbolsChecked, TextBoxSkipText, allPixels, MinSize, ListDoubleSymbols);
            OutPutCopy.Dispose();
            float TBoxSkipTextN = Convert.ToSingle(TextBoxSkipText) / 100f;
            int CountSymbols = ListSymbols.Count;
            for (int i = 0; i < CountSymbols; i++)
            {
                // Symbols scoring under the skip threshold are dropped here as well as during the
                // base search.
                if (CheckBoxSkipSymbolsChecked && ListSymbols[i].Percent < TBoxSkipTextN)
                    continue;
                if (WithoutNoise && ListSymbols[i].TypeSymbol == 4)
                {
                    int LineCount = line.Count;
                    bool OnCenterLine = false;
                    for (int IndexLine = 0; IndexLine < LineCount; IndexLine++)
                    {
                        int CenterLine = line[IndexLine].Begin + (line[IndexLine].End - line[IndexLine].Begin) / 2;
                        if ((ListSymbols[i].Location.Y <= CenterLine) && (ListSymbols[i].Location.Y + ListSymbols[i].Height >= CenterLine))
                        {
                            OnCenterLine = true;
                            break;
                        }
                    }
                    if (!OnCenterLine)
                        continue;
                }
                // Keys compare case-insensitively, so "rectangle" finds the same entry.
                // Coordinates are divided back by SmoothingLevel with integer division: at level 3
                // a box at (31, 12) and 20 wide becomes (10, 4) and 6 wide.
                var SymbolTable = new Hashtable(StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true))
                {
                    ["Rectangle"] = new Rectangle(new Point(ListSymbols[i].Location.X / SmoothingLevel, ListSymbols[i].Location.Y / SmoothingLevel),
                        new Size(ListSymbols[i].Width / SmoothingLevel, ListSymbols[i].Height / SmoothingLevel)),
                    ["Percent"] = ListSymbols[i].Percent,
                    ["Symbol"] = ListSymbols[i].Symbol,
                    ["TypeSymbol"] = ListSymbols[i].TypeSymbol
                };
                Result.Add(SymbolTable);
            }
            // The Line objects in the caller's list are rescaled in place.
            if (SmoothingLevel > 1)
            {
                int LineCount = line.Count;
                for (int i = 0; i < LineCount; i++)
                {
                    line[i].Begin /= SmoothingLevel;
                    line[i].End /= SmoothingLevel;
                }
            }
            return Result;
        }
        /// <summary>
        /// Scales a glyph image to 16×16 with nearest-neighbour sampling at pixel centres and
        /// writes one character per cell, row by row: '0' where the red byte is 0, '1' otherwise.
        /// The result always has 256 characters, the form base entries are stored in. The stretch
        /// discards the aspect ratio, which TaskRecognize scores separately.
        /// </summary>
        public static string ImageToString(Bitmap OutputTmp)
        {
            char[] CharInput = new char[256];
            using (Bitmap newBmp = new Bitmap(16, 16))
            {
                using (Graphics g = Graphics.FromImage(newBmp))
                {
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.SmoothingMode = SmoothingMode.None;
                    g.DrawImage(OutputTmp, new Rectangle(0, 0, 16, 16), new Rectangle(0, 0, OutputTmp.Width, OutputTmp.Height), GraphicsUnit.Pixel);
                }
                var rectTmp = new Rectangle(0, 0, 16, 16);
                var bmpDataTmp = newBmp.LockBits(rectTmp, System.Drawing.Imaging.ImageLockMode.ReadWrite, newBmp.PixelFormat);
                IntPtr ptr = bmpDataTmp.Scan0;
                int bytesTmp = Math.Abs(bmpDataTmp.Stride) * 16;
                byte[] rgbValues = new byte[bytesTmp];
                System.Runtime.InteropServices.Marshal.Copy(ptr, rgbValues, 0, bytesTmp);
                newBmp.UnlockBits(bmpDataTmp);
                for (int i = 0; i < 256; i++)
                {
                    // Bytes are B, G, R, A, so +2 is red; a 16-pixel row at four bytes per pixel
                    // is 64 bytes, matching i * 4.
                    if (rgbValues[(i * 4) + 2] == 0)
                        CharInput[i] = '0';
                    else
                        CharInput[i] = '1';
                }
            }
            return new string(CharInput);
        }
        /// <summary>
        /// Fills PlusPos with the box to crop for glyph index, by mode CountSymbol: 0 copies the
        /// glyph's box; 1 joins it with the next glyph when the next one's top lies above this
        /// one's bottom; 5 joins it with a glyph on the previous line whose box overlaps this
        /// glyph's columns. Modes 1 and 5 fall back to the plain box, and any other mode leaves
        /// PlusPos as passed in.
        /// </summary>
        static void SymbolSize(int index, int CountSymbol, ref Rectangle PlusPos, List<Rectangle> SymbolPos, List<Line> line)
        {
            if (CountSymbol == 0)
            {
                PlusPos.X = SymbolPos[index].X;
                PlusPos.Y = SymbolPos[index].Y;
                PlusPos.Width = SymbolPos[index].Width;
                PlusPos.Height = SymbolPos[index].Height;
            }
            if (CountSymbol == 1)
            {
                // Example: this box (10, 20, 8, 12) and next (12, 15, 6, 4): the join runs from X
                // 10 to the next box's right edge 18 (width 8) and from the higher top 15 to the
                // lower bottom 32 (height 17).
                if (index + 1 < SymbolPos.Count && SymbolPos[index + 1].Y < (SymbolPos[index].Y + SymbolPos[index].Height))
                {
                    PlusPos.X = SymbolPos[index].X;
                    PlusPos.Width = (SymbolPos[index + 1].Right - SymbolPos[index].X);
                    if (SymbolPos[index].Y < SymbolPos[index + 1].Y)
                        PlusPos.Y = SymbolPos[index].Y;
                    else
                        PlusPos.Y = SymbolPos[index + 1].Y;
                    if (SymbolPos[index].Bottom < SymbolPos[index + 1].Bottom)
                        PlusPos.Height = (SymbolPos[index + 1].Bottom - PlusPos.Y);
                    else
                        PlusPos.Height = (SymbolPos[index].Bottom - PlusPos.Y);
                }
                else if (index < SymbolPos.Count)
                {
                    PlusPos.X = SymbolPos[index].X;
                    PlusPos.Y = SymbolPos[index].Y;
                    PlusPos.Width = SymbolPos[index].Width;
                    PlusPos.Height = SymbolPos[index].Height;
                }
            }
            if (CountSymbol == 5)
            {
                // Finds the text line holding the glyph's top; IndexLine stays 0 when that is the
                // first line or none matches, and then no upward join is made.
                int IndexLine = 0;
                for (int i = 0; i < line.Count; i++)
                {
                    if (SymbolPos[index].Y >= line[i].Begin)
                        if (SymbolPos[index].Y <= line[i].End)
                        {
                            IndexLine = i;
                            break;
                        }
                }
                if (IndexLine > 0)
                {
                    // Boxes whose top lies within the previous line.
                    List<Rectangle> CopySymbolPos = new List<Rectangle>();
                    for (int i = 0; i < SymbolPos.Count; i++)
                    {
                        if (SymbolPos[i].Y >= line[IndexLine - 1].Begin)
                            if (SymbolPos[i].Y <= line[IndexLine - 1].End)
                            {
                                CopySymbolPos.Add(SymbolPos[i]);
                            }
                    }
                    // Search band: the glyph's columns, from the previous line's top to this
                    // line's bottom. Of the upper boxes overlapping it, the last in list order, so
                    // the rightmost on that line, is used.
                    Rectangle TmpSize = new Rectangle(SymbolPos[index].X, line[IndexLine - 1].Begin, SymbolPos[index].Width, (line[IndexLine].End - line[IndexLine - 1].Begin));
                    int Index = -1;
                    int Count = CopySymbolPos.Count;
                    for (int i = 0; i < Count; i++)
                    {
                        if (TmpSize.IntersectsWith(CopySymbolPos[i]))
                        {
                            Index = i;
                        }
                    }
                    if (Index > -1)
                    {
                        // The join runs from the upper box's top to this glyph's bottom and
                        // horizontally covers both boxes.
                        PlusPos.Y = CopySymbolPos[Index].Y;
                        PlusPos.Height = SymbolPos[index].Bottom - CopySymbolPos[Index].Y;
                        if (SymbolPos[index].X < CopySymbolPos[Index].X)
                            PlusPos.X = SymbolPos[index].X;
                        else
                            PlusPos.X = CopySymbolPos[Index].X;

                        if (SymbolPos[index].Right < CopySymbolPos[Index].Right)
                            PlusPos.Width = (CopySymbolPos[Index].Right - PlusPos.X);
                        else
                            PlusPos.Width = (SymbolPos[index].Right - PlusPos.X);
                    }
                    else if (index < SymbolPos.Count)
                    {
                        PlusPos.X = SymbolPos[index].X;
                        PlusPos.Y = SymbolPos[index].Y;
                        PlusPos.Width = SymbolPos[index].Width;
                        PlusPos.Height = SymbolPos[index].Height;
                    }
                }
                else
                {
                    PlusPos.X = SymbolPos[index].X;
                    PlusPos.Y = SymbolPos[index].Y;
                    PlusPos.Width = SymbolPos[index].Width;
                    PlusPos.Height = SymbolPos[index].Height;
                }
            }
        }
        /// <summary>
        /// Moves every Rectangle entry by Delta. Rectangle is a struct, so the shifted copy must be
        /// stored back into the table.
        /// </summary>
        public static void SymbolsOffSet(List<Hashtable> Result, Point Delta)
        {
            int CountResult = Result.Count;
            if (CountResult < 1) return;
            for (int i = 0; i < CountResult; i++)
            {
                Rectangle Tmp = (Rectangle)Result[i]["Rectangle"];
                Tmp.Offset(Delta);
                Result[i]["Rectangle"] = Tmp;
            }
        }
        /// <summary>
        /// Builds text from recognised symbols, adding a space wherever the gap to the previous
        /// symbol on the same row exceeds SpaceSize and "\r\n" between lines. Result must be in
        /// line order, left to right, as Recognize returns it, and line must use the same scale as
        /// the rectangles. Unless WithoutSpaces is set, Result is edited in place: earlier space
        /// and line-break entries are removed and new placeholders are inserted.
        /// </summary>
        public static string SymbolsToString(List<Hashtable> Result, int SpaceSize, List<Line> line, bool WithoutSpaces = false)
        {
            string ReturnString = "";
            int CountResult = Result.Count;
            if (CountResult > 0)
            {
                // Plain concatenation in list order; Result is left unchanged.
                if (WithoutSpaces)
                {
                    for (int i = 0; i < CountResult; i++)
                        ReturnString += Result[i]["Symbol"]?.ToString();
                    return ReturnString;
                }
                // Drops space and line-break entries, such as the placeholders this method
                // inserts; those store TypeSymbol as the string "5", which the (int) casts below
                // could not unbox.
                for (int i = Result.Count - 1; i > -1; i--)
                {
                    if ((char)Result[i]["Symbol"] == ' ' || (char)Result[i]["Symbol"] == '\r' || (char)Result[i]["Symbol"] == '\n')
                        Result.RemoveAt(i);
                }
                CountResult = Result.Count;
                // CountResultCheck is where the next line's scan starts.
                int CountResultCheck = 0;
                int LineCount = line.Count;
                for (int IndexLine = 0; IndexLine < LineCount; IndexLine++)
                {
                    string UpperLine = "", BottomLine = "";


                    bool PointsError = false;
                    int LastPosX = 0;
                    int TopLinePosX = 0, BottomLinePosX = 0;
                    // A line takes the remaining entries whose bottom is at or above its End, and
                    // CountResultCheck moves past the last one taken.
                    for (int i = CountResultCheck; i < CountResult; i++)
                    {
                        if ((((Rectangle)Result[i]["Rectangle"]).Location.Y + ((Rectangle)Result[i]["Rectangle"]).Height) <= line[IndexLine].End)
                            {
                                // Contour-pass symbols (types 4 and 6) are placed by the line's
                                // middle row: crossing it goes into the main text, ending above it
                                // into UpperLine, otherwise into BottomLine. Each of the three
                                // rows keeps its own last right edge for spacing.
                                if ((int)Result[i]["TypeSymbol"] == 4 || (int)Result[i]["TypeSymbol"] == 6)
                                {
                                    int CenterLine = (line[IndexLine].Begin + ((line[IndexLine].End - line[IndexLine].Begin) / 2));
                                    if ((((Rectangle)Result[i]["Rectangle"]).Location.Y <= CenterLine)
                                        && ((((Rectangle)Result[i]["Rectangle"]).Location.Y + ((Rectangle)Result[i]["Rectangle"]).Height) >= CenterLine))
                                    {
                                        // 0 means no symbol yet on this row, so the first symbol's
                                        // gap is negative and gets no leading space. Example:
                                        // previous right edge 40, next left edge 52, SpaceSize 8:
                                        // 12 > 8 adds a space.
                                        if (LastPosX == 0)
                                            LastPosX = ((Rectangle)Result[i]["Rectangle"]).Location.X + ((Rectangle)Result[i]["Rectangle"]).Width;
                                        if (((Rectangle)Result[i]["Rectangle"]).Location.X - LastPosX > SpaceSize)
                                            ReturnString += " ";
                                        ReturnString += Result[i]["Symbol"];
                                        LastPosX = ((Rectangle)Result[i]["Rectangle"]).Location.X + ((Rectangle)Result[i]["Rectangle"]).Width;
                                    }
                                    else if ((((Rectangle)Result[i]["Rectangle"]).Location.Y + ((Rectangle)Result[i]["Rectangle"]).Height) < CenterLine)
                                    {
                                        if (TopLinePosX == 0)
                                            TopLinePosX = ((Rectangle)Result[i]["Rectangle"]).Location.X + ((Rectangle)Result[i]["Rectangle"]).Width;
                                        if (((Rectangle)Result[i]["Rectangle"]).Location.X - TopLinePosX > SpaceSize)
                                            UpperLine += " ";
                                        UpperLine += Result[i]["Symbol"];
                                        TopLinePosX = ((Rectangle)Result[i]["Rectangle"]).Location.X + ((Rectangle)Result[i]["Rectangle"]).Width;
                                    }
                                    else
                                    {
                                        if (BottomLinePosX == 0)
                                            BottomLinePosX = ((Rectangle)Result[i]["Rectangle"]).Location.X + ((Rectangle)Result[i]["Rectangle"]).Width;
                                        if (((Rectangle)Result[i]["Rectangle"]).Location.X - BottomLinePosX > SpaceSize)
                                            BottomLine += " ";
                                        BottomLine += Result[i]["Symbol"];
                                        BottomLinePosX = ((Rectangle)Result[i]["Rectangle"]).Location.X + ((Rectangle)Result[i]["Rectangle"]).Width;
                                    }
                                }
                                else
                                {
                                    if (LastPosX == 0)
                                        LastPosX = ((Rectangle)Result[i]["Rectangle"]).Location.X + ((Rectangle)Result[i]["Rectangle"]).Width;
                                    if (((Rectangle)Result[i]["Rectangle"]).Location.X - LastPosX > SpaceSize)
                                        ReturnString += " ";
                                    ReturnString += Result[i]["Symbol"];
                                    LastPosX = ((Rectangle)Result[i]["Rectangle"]).Location.X + ((Rectangle)Result[i]["Rectangle"]).Width;
                                }
                                CountResultCheck = i + 1;
                                PointsError = true;
                            }
                    }
                    // The upper row goes on its own line before the current line: the
                    // right-to-left multiline match of ^. finds the last position that starts a
                    // line in ReturnString.
                    if (UpperLine != "")
                    {
                        Regex NewBeginLine = new Regex(@"^.", RegexOptions.Multiline | RegexOptions.RightToLeft);
                        Match MatchBeginLine = NewBeginLine.Match(ReturnString);
                        ReturnString = ReturnString.Insert(MatchBeginLine.Index, UpperLine + "\r\n");
                    }

                    // The lower row follows on its own line.
                    if (BottomLine != "")
                        ReturnString += "\r\n" + BottomLine;
                    // A line break follows a line only when it took at least one symbol and
                    // entries remain.
                    if (PointsError)
                        if (CountResultCheck < CountResult)
                            ReturnString += "\r\n";
                }
            }

            // When the text has more characters than Result has entries, placeholders are inserted
            // so each space and "\r\n" of the string gets entries at the same indices. A
            // placeholder is a zero-size rectangle at the previous entry's bottom-right corner,
            // with Percent "1" and TypeSymbol "5" stored as strings. Example: "ab c" with entries
            // a, b, c inserts a space entry at index 2.
            if (CountResult != ReturnString.Length)
            {
                int CountLength = ReturnString.Length;
                for (int i = 1; i < CountLength; i++)
                {
                    Rectangle Tmp = (Rectangle)Result[i - 1]["Rectangle"];
                    var TmpHashTable = new Hashtable(StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true))
                    {
                        ["Rectangle"] = new Rectangle(Tmp.X + Tmp.Width, Tmp.Y + Tmp.Height, 0, 0),
                        ["Percent"] = "1",
                        ["TypeSymbol"] = "5"
                    };
                    if (ReturnString[i] == ' ')
                    {
                        TmpHashTable["Symbol"] = ' '; Result.Insert(i, TmpHashTable);
                    }
                    else if (ReturnString[i] == '\r')
                    {
                        TmpHashTable["Symbol"] = '\r'; Result.Insert(i, TmpHashTable);
                        // '\r' and '\n' get separate entries, so i moves past the second; the
                        // clone keeps them from sharing one table.
                        TmpHashTable = (Hashtable)TmpHashTable.Clone(); TmpHashTable["Symbol"] = '\n'; i++; Result.Insert(i, TmpHashTable);
                    }
                }
            }
            return ReturnString;
        }


        /// <summary>
        /// Packs a Color the same way pixel bytes are packed in this class, R + G·256 + B·65536, so
        /// the values compare directly.
        /// </summary>
        private static int ColorToDec(Color color)
        {
            return color.R + (color.G << 8) + (color.B << 16);
        }
        /// <summary>
        /// Turns img into a black-and-white image and segments it. In order: optional sharpening,
        /// per-pixel colour classification, run-length and neighbour noise removal, upscaling by
        /// SmoothingLevel, optional smoothing, inversion, removal of long horizontal or vertical
        /// lines, then splitting into text lines (rows with ink) and glyph boxes (ink columns
        /// within a line, trimmed to their ink rows). line and SymbolPos are cleared and refilled,
        /// and the returned bitmap belongs to the caller.
        /// </summary>
        private static Bitmap BlackWhite(Bitmap img, int Filter, int FilterR, int FilterG, int FilterB, int Smoothing, int SmoothingLevel, int SmoothingGaus, int SmoothingFilter,
            int DeleteLineHorizontal, int ValueDeleteLineHorizontal, int DeleteLineVertical, int ValueDeleteLineVertical,
            int RemoveNoise1, int ValuRemoveNoise1, int RemoveNoise2, int ValueRemoveNoise2, int RemoveNoise3, int ValueRemoveNoise3,
            int Inversion, int MergeLines, Color[] ColorText, Color[] ColorFon, int TextDeviation, int FonDeviation, int ValueTextDeviation, int ValueFonDeviation,
            List<Rectangle> SymbolPos, List<Line> line, int CheckBoxSharpnessChecked, int SharpnessInversion, int[] CoreScrollBar, int[] CoreDeleteFon, int[] TextBoxCore)
        {
            // Offsets of the eight neighbours, used by the isolated-pixel filter.
            int[,] around = new int[8, 2] { { -1, -1 }, { 0, -1 }, { 1, -1 }, { -1, 0 }, { 1, 0 }, { -1, 1 }, { 0, 1 }, { 1, 1 } };
            Bitmap Copyimg = new Bitmap(img);
            int Sizex = Copyimg.Width;
            int Sizey = Copyimg.Height;
            // The canvas is SmoothingLevel times larger each way; at level 1 it has the source
            // size and only receives BmpNew's pixels at the end.
            Bitmap SmoothingOutPut = new Bitmap(Sizex * SmoothingLevel, Sizey * SmoothingLevel);
            Graphics GSmoothingOutPut = Graphics.FromImage(SmoothingOutPut);
            var rect = new Rectangle(0, 0, Sizex, Sizey);
            var bmpData = Copyimg.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, Copyimg.PixelFormat);
            IntPtr ptr = bmpData.Scan0;
            int bytes = Math.Abs(bmpData.Stride) * Sizey;
            byte[] rgbValues = new byte[bytes];
            System.Runtime.InteropServices.Marshal.Copy(ptr, rgbValues, 0, bytes);
            Copyimg.UnlockBits(bmpData);
            int[,] Bmp = new int[Sizex, Sizey];
            int WidthHeigh = Sizex * Sizey;
            for (int i = 0; i < WidthHeigh; i++)
            {
                // Same packing as everywhere in this class; the i * 4 indexing assumes four bytes
                // per pixel and no row padding.
                Bmp[i % Sizex, i / Sizex] = rgbValues[(i * 4) + 2] + (rgbValues[(i * 4) + 1] << 8) + (rgbValues[i * 4] << 16);
            }
            // Sharpening works on the packed array before any classification.
            if (CheckBoxSharpnessChecked == 1)
                SharpnessFilter(ref Bmp, TextBoxCore, CoreDeleteFon, CoreScrollBar, SharpnessInversion);
            int bmpX = SmoothingOutPut.Width;
            int bmpY = SmoothingOutPut.Height;
            // IntectBlack and IntectWhite are the ink and background values up to the inversion
            // step; with Inversion set they swap, so ink is white until the image is flipped.
            int IntectBlack = 0;
            int IntectWhite = 0xFFFFFF;
            int IntectFilter = Filter;
            Brush BrushBlack = new SolidBrush(Color.Black);
            Brush BrushWhite = new SolidBrush(Color.White);
            if (Inversion == 1)
            {
                IntectBlack = 0xFFFFFF; IntectWhite = 0;
            }
            // Tolerances follow the colour list being compared: background colours are always
            // tested with ValueFonDeviation and text colours with ValueTextDeviation, whichever
            // rule does the testing.
            int ValueTextDev = ValueTextDeviation, ValueBackDev = ValueFonDeviation;
            bool IsTextDev = Convert.ToBoolean(TextDeviation), IsFonDev = Convert.ToBoolean(FonDeviation);
            int CountColorFon = ColorFon.Length;
            int CountColorText = ColorText.Length;
            int[] ColorFonDec = new int[CountColorFon];
            int[] ColorTextDec = new int[CountColorText];
            // Chosen colours are packed once so each pixel test compares ints.
            for (int A = 0; A < CountColorFon; A++) ColorFonDec[A] = ColorToDec(ColorFon[A]);
            for (int A = 0; A < CountColorText; A++) ColorTextDec[A] = ColorToDec(ColorText[A]);
            // Each pixel is settled by the first rule that applies: text-side rules, then
            // background-side rules, then the plain threshold at the end. ColorCheck keeps the
            // original colour for the comparisons.
            for (int x = 0; x < Sizex; x++)
            {
                for (int y = 0; y < Sizey; y++)
                {
                    bool PlusFilter = false;
                    int ColorCheck = Bmp[x, y];
                    // Text deviation: a pixel not within tolerance, per channel and both ways, of
                    // any background colour is ink. Example: background (200, 200, 200) with
                    // deviation 10 covers 190 to 210 per channel, so (185, 200, 200) is ink. With
                    // no background colours every pixel becomes ink.
                    if (IsTextDev)
                    {
                        for (int A = 0; A < CountColorFon; A++)
                        {
                            int ColorCheckCopy = ColorFonDec[A];
                            int CurRed = ColorCheck & 0xFF;
                            int CurGreen = (ColorCheck >> 8) & 0xFF;
                            int CurBlue = ColorCheck >> 16;
                            int CheckRed = ColorCheckCopy & 0xFF;
                            int CheckGreen = (ColorCheckCopy >> 8) & 0xFF;
                            int CheckBlue = ColorCheckCopy >> 16;
                            int MinRed = CheckRed - ValueBackDev, MaxRed = CheckRed + ValueBackDev;
                            int MinGreen = CheckGreen - ValueBackDev, MaxGreen = CheckGreen + ValueBackDev;
                            int MinBlue = CheckBlue - ValueBackDev, MaxBlue = CheckBlue + ValueBackDev;
                            if ((CurRed >= MinRed) && (CurRed <= MaxRed))
                                if ((CurGreen >= MinGreen) && (CurGreen <= MaxGreen))
                                    if ((CurBlue >= MinBlue) && (CurBlue <= MaxBlue))
                                    {
                                        PlusFilter = true;
                                        break;
                                    }
                        }
                        if (!PlusFilter)
                        {
                            Bmp[x, y] = IntectBlack;
                            continue;
                        }
                    }
                    else
                    {
                        // With no background colours, no background deviation and no inversion, a
                        // pixel with any weighted channel at or above Filter is ink. Each channel
                        // is scaled by its percent weight, so red 200 at weight 50 counts as 100.
                        if (CountColorFon == 0 & !IsFonDev & (Inversion != 1))
                        {
                            int R1 = (Bmp[x, y] & 0xFF) * FilterR;
                            int G1 = ((Bmp[x, y] >> 8) & 0xFF) * FilterG;
                            int B1 = (Bmp[x, y] >> 16) * FilterB;
                            if ((R1 / 100 < IntectFilter) && (G1 / 100 < IntectFilter) && (B1 / 100 < IntectFilter))
                            {
                            }
                            else
                            {
                                Bmp[x, y] = IntectBlack;
                                continue;
                            }
                        }
                        // A pixel within tolerance of any chosen text colour is ink.
                        for (int A = 0; A < CountColorText; A++)
                        {
                            int ColorCheckCopy = ColorTextDec[A];
                            int CurRed = ColorCheck & 0xFF;
                            int CurGreen = (ColorCheck >> 8) & 0xFF;
                            int CurBlue = ColorCheck >> 16;
                            int CheckRed = ColorCheckCopy & 0xFF;
                            int CheckGreen = (ColorCheckCopy >> 8) & 0xFF;
                            int CheckBlue = ColorCheckCopy >> 16;
                            int MinRed = CheckRed - ValueTextDev, MaxRed = CheckRed + ValueTextDev;
                            int MinGreen = CheckGreen - ValueTextDev, MaxGreen = CheckGreen + ValueTextDev;
                            int MinBlue = CheckBlue - ValueTextDev, MaxBlue = CheckBlue + ValueTextDev;
                            if ((CurRed >= MinRed) && (CurRed <= MaxRed))
                                if ((CurGreen >= MinGreen) && (CurGreen <= MaxGreen))
                                    if ((CurBlue >= MinBlue) && (CurBlue <= MaxBlue))
                                    {
                                        PlusFilter = true;
                                        break;
                                    }
                        }
                        if (PlusFilter)
                        {
                            Bmp[x, y] = IntectBlack;
                            continue;
                        }
                    }
                    PlusFilter = false;
                    // Background deviation: a pixel not within tolerance of any text colour is
                    // background.
                    if (IsFonDev)
                    {
                        for (int A = 0; A < CountColorText; A++)
                        {
                            int ColorCheckCopy = ColorTextDec[A];
                            int CurRed = ColorCheck & 0xFF;
                            int CurGreen = (ColorCheck >> 8) & 0xFF;
                            int CurBlue = ColorCheck >> 16;
                            int CheckRed = ColorCheckCopy & 0xFF;
                            int CheckGreen = (ColorCheckCopy >> 8) & 0xFF;
                            int CheckBlue = ColorCheckCopy >> 16;
                            int MinRed = CheckRed - ValueTextDev, MaxRed = CheckRed + ValueTextDev;
                            int MinGreen = CheckGreen - ValueTextDev, MaxGreen = CheckGreen + ValueTextDev;
                            int MinBlue = CheckBlue - ValueTextDev, MaxBlue = CheckBlue + ValueTextDev;
                            if ((CurRed >= MinRed) && (CurRed <= MaxRed))
                                if ((CurGreen >= MinGreen) && (CurGreen <= MaxGreen))
                                    if ((CurBlue >= MinBlue) && (CurBlue <= MaxBlue))
                                    {
                                        PlusFilter = true;
                                        break;
                                    };
                        }
                        if (!PlusFilter)
                        {
                            Bmp[x, y] = IntectWhite;
                            continue;
                        }
                    }
                    else
                    {
                        // With no text colours, no text deviation and no inversion, a pixel with
                        // every weighted channel below Filter is background.
                        if (CountColorText == 0 & !IsTextDev & (Inversion != 1))
                        {
                            int R1 = (Bmp[x, y] & 0xFF) * FilterR;
                            int G1 = ((Bmp[x, y] >> 8) & 0xFF) * FilterG;
                            int B1 = (Bmp[x, y] >> 16) * FilterB;
                            if ((R1 / 100 < IntectFilter) && (G1 / 100 < IntectFilter) && (B1 / 100 < IntectFilter))
                            {
                                Bmp[x, y] = IntectWhite;
                                continue;
                            }
                        }
                        // A pixel within tolerance of a chosen background colour is background.
                        for (int A = 0; A < CountColorFon; A++)
                        {
                            int ColorCheckCopy = ColorFonDec[A];
                            int CurRed = ColorCheck & 0xFF;
                            int CurGreen = (ColorCheck >> 8) & 0xFF;
                            int CurBlue = ColorCheck >> 16;
                            int CheckRed = ColorCheckCopy & 0xFF;
                            int CheckGreen = (ColorCheckCopy >> 8) & 0xFF;
                            int CheckBlue = ColorCheckCopy >> 16;
                            int MinRed = CheckRed - ValueBackDev, MaxRed = CheckRed + ValueBackDev;
                            int MinGreen = CheckGreen - ValueBackDev, MaxGreen = CheckGreen + ValueBackDev;
                            int MinBlue = CheckBlue - ValueBackDev, MaxBlue = CheckBlue + ValueBackDev;
                            if ((CurRed >= MinRed) && (CurRed <= MaxRed))
                                if ((CurGreen >= MinGreen) && (CurGreen <= MaxGreen))
                                    if ((CurBlue >= MinBlue) && (CurBlue <= MaxBlue))
                                    {
                                        PlusFilter = true;
                                        break;
                                    };
                        }
                        if (PlusFilter)
                        {
                            Bmp[x, y] = IntectWhite;
                            continue;
                        }
                    }
                    // Pixels no rule settled: every weighted channel below Filter gives white,
                    // otherwise black, using fixed values rather than IntectBlack and IntectWhite.
                    int R = (Bmp[x, y] & 0xFF) * FilterR;
                    int G = ((Bmp[x, y] >> 8) & 0xFF) * FilterG;
                    int B = (Bmp[x, y] >> 16) * FilterB;
                    if ((R / 100 < IntectFilter) && (G / 100 < IntectFilter) && (B / 100 < IntectFilter))
                    {
                        Bmp[x, y] = 0xFFFFFF;
                    }
                    else
                    {
                        Bmp[x, y] = 0x000000;
                    }
                }
            }
            // Horizontal run filter: runs of ink of at most ValueRemoveNoise2 pixels in a row
            // become background, a run ending at the right edge included. Example with value 2: in
            // a row of background, ink, ink, background, ink, ink, ink, the two-pixel run goes and
            // the three-pixel run stays.
            if (RemoveNoise2 == 1)
            {
                for (int y = 0; y < Sizey; y++)
                {
                    bool BlackLine = false;
                    int StartBlcak = 0, CounterPix = 0;


                    for (int x = 0; x < Sizex; x++)
                    {

                        if (Bmp[x, y] == IntectBlack)
                        {
                            if (!BlackLine)
                            {
                                BlackLine = true; StartBlcak = x; CounterPix = 1;
                            }
                            else CounterPix++;
                            if (x == Sizex - 1)
                            {

                                if (CounterPix <= ValueRemoveNoise2)
                                    for (int i = 0; i < CounterPix; i++) Bmp[i + StartBlcak, y] = IntectWhite;
                            }
                        }
                        else
                        {
                            if (BlackLine)
                            {
                                if (CounterPix <= ValueRemoveNoise2)
                                    for (int i = 0; i < CounterPix; i++) Bmp[i + StartBlcak, y] = IntectWhite;
                                BlackLine = false; CounterPix = 0;
                            }
                        }
                    }
                }
            }
            // The same run filter down each column, with ValueRemoveNoise3.
            if (RemoveNoise3 == 1)
            {
                for (int x = 0; x < Sizex; x++)
                {
                    bool BlackLine = false;
                    int StartBlcak = 0, CounterPix = 0;
                    for (int y = 0; y < Sizey; y++)
                    {

                        if (Bmp[x, y] == IntectBlack)
                        {
                            if (!BlackLine)
                            {
                                BlackLine = true; StartBlcak = y; CounterPix = 1;
                            }
                            else CounterPix++;
                            if (y == Sizey - 1)
                            {

                                if (CounterPix <= ValueRemoveNoise3)
                                    for (int i = 0; i < CounterPix; i++) Bmp[x, i + StartBlcak] = IntectWhite;
                            }
                        }
                        else
                        {
                            if (BlackLine)
                            {
                                if (CounterPix <= ValueRemoveNoise3)
                                    for (int i = 0; i < CounterPix; i++) Bmp[x, i + StartBlcak] = IntectWhite;
                                BlackLine = false; CounterPix = 0;
                            }
                        }
                    }
                }
            }
            // Isolated-pixel filter: an ink pixel with at least 9 - ValuRemoveNoise1 background
            // neighbours becomes background, so value 2 needs 7 of 8. Neighbours outside the image
            // aren't counted, which spares edge pixels more often, and changes apply at once, so a
            // removed pixel counts as background for the pixels after it.
            if (RemoveNoise1 == 1)
            {
                int SearchValue = 9 - ValuRemoveNoise1;
                for (int y = 0; y < Sizey; y++)
                {
                    for (int x = 0; x < Sizex; x++)
                    {
                        if (Bmp[x, y] == IntectBlack)
                        {
                            int Counter = 0;
                            for (int c = 0; c < 8; c++)
                            {
                                if (x + around[c, 0] > -1 & x + around[c, 0] < Sizex & y + around[c, 1] > -1 & y + around[c, 1] < Sizey)
                                {
                                    if (Bmp[x + around[c, 0], y + around[c, 1]] == IntectWhite)
                                        Counter++;
                                }
                            }
                            if (Counter >= SearchValue)
                                Bmp[x, y] = IntectWhite;
                        }
                    }
                }
            }

            int[,] BmpNew = new int[bmpX, bmpY];
            // Upscaling draws each source pixel of value 0 as a SmoothingLevel-sized black square
            // on white: at level 3, pixel (2, 1) covers (6, 3) to (8, 5).
            if (SmoothingLevel > 1)
            {
                GSmoothingOutPut.FillRectangle(BrushWhite, 0, 0, bmpX, bmpY);
                for (int X = 0; X < Sizex; X++)
                {
                    for (int Y = 0; Y < Sizey; Y++)
                        if (Bmp[X, Y] == 0)
                            GSmoothingOutPut.FillRectangle(BrushBlack, X * SmoothingLevel, Y * SmoothingLevel, SmoothingLevel, SmoothingLevel);
                }
            }
            var rect2 = new Rectangle(0, 0, bmpX, bmpY);
            var bmpData2 = SmoothingOutPut.LockBits(rect2, System.Drawing.Imaging.ImageLockMode.ReadWrite, SmoothingOutPut.PixelFormat);
            IntPtr ptr2 = bmpData2.Scan0;
            int bytes2 = Math.Abs(bmpData2.Stride) * bmpY;
            byte[] rgbValues2 = new byte[bytes2];
            // The upscaled canvas is read back; at level 1 BmpNew is a straight copy of Bmp, both
            // having the same size.
            if (SmoothingLevel > 1)
            {
                System.Runtime.InteropServices.Marshal.Copy(ptr2, rgbValues2, 0, bytes2);
                for (int i = 0; i < bmpX * bmpY; i++)
                    BmpNew[i % bmpX, i / bmpX] = rgbValues2[(i * 4) + 2] + (rgbValues2[(i * 4) + 1] << 8) + (rgbValues2[i * 4] << 16);
            }
            else
            {
                for (int i = 0; i < WidthHeigh; i++)
                    BmpNew[i % bmpX, i / bmpX] = Bmp[i % Sizex, i / Sizex];
            }
            // Smoothing runs SmoothingGaus passes that replace each inner pixel by the mean red
            // value of itself and its four diagonal neighbours, in place, then thresholds at
            // SmoothingFilter. Example: three white and two black give 765 / 5 = 153, white for a
            // filter of 128. The one-pixel border isn't averaged but is thresholded.
            if (Smoothing == 1)
            {
                int TimesSmoothingGaus = SmoothingGaus;
                for (int t = 0; t < TimesSmoothingGaus; t++)
                    for (int y = 1; y < bmpY - 1; y++)
                        for (int x = 1; x < bmpX - 1; x++)
                        {
                            int Gauc = BmpNew[x - 1, y - 1] & 0xFF;
                            Gauc += BmpNew[x + 1, y - 1] & 0xFF;
                            Gauc += BmpNew[x, y] & 0xFF;
                            Gauc += BmpNew[x - 1, y + 1] & 0xFF;
                            Gauc += BmpNew[x + 1, y + 1] & 0xFF;
                            Gauc /= 5;
                            BmpNew[x, y] = Gauc + (Gauc << 8) + (Gauc << 16);
                        }
                int SmoothingFilterTmp = SmoothingFilter;
                for (int gf = 0; gf < bmpY; gf++)
                {
                    for (int x = 0; x < bmpX; x++)
                    {
                        if ((BmpNew[x, gf] & 0xFF) > SmoothingFilterTmp)
                            BmpNew[x, gf] = 0xFFFFFF;
                        else
                            BmpNew[x, gf] = 0x000000;
                    }
                }
            }

            // Inversion: only exact black turns white, and every other value turns black.
            if (Inversion == 1)
            {
                for (int y = 0; y < bmpY; y++)
                {
                    for (int x = 0; x < bmpX; x++)
                    {
                        if (BmpNew[x, y] == 0)
                            BmpNew[x, y] = 0xFFFFFF;
                        else
                            BmpNew[x, y] = 0x000000;
                    }
                }
            }

            // Horizontal line removal. Border pixels are whitened first, clearing any ink on the
            // image edge. In each horizontal ink run at least ValueDeleteLineHorizontal ·
            // SmoothingLevel long, a pixel with background directly above or below is cleared.
            // Rows go top to bottom in place, so a thick line loses its top row and then each row
            // under it, while pixels where a letter stroke crosses have ink above and below and
            // stay.
            if (DeleteLineHorizontal == 1)
            {
                int CountSizeLineOver = ValueDeleteLineHorizontal * SmoothingLevel;
                for (int x = 0; x < bmpX; x++)
                    BmpNew[x, 0] = 0xFFFFFF;
                for (int x = 0; x < bmpX; x++)
                    BmpNew[x, bmpY - 1] = 0xFFFFFF;
                for (int y = 0; y < bmpY; y++)
                    BmpNew[0, y] = 0xFFFFFF;
                for (int y = 0; y < bmpY; y++)
                    BmpNew[bmpX - 1, y] = 0xFFFFFF;
                for (int y = 0; y < bmpY; y++)
                {
                    bool BlackLine = false;
                    int StartBlcak = 0, CounterPix = 0;
                    for (int x = 0; x < bmpX; x++)
                    {
                        if (BmpNew[x, y] == 0)
                        {
                            if (!BlackLine)
                            {
                                BlackLine = true; StartBlcak = x; CounterPix = 1;
                            }
                            else CounterPix++;
                            if ((x + 1) == bmpX)
                            {
                                if (CounterPix >= CountSizeLineOver)
                                    for (int i = 0; i < CounterPix; i++)
                                    {
                                        bool Beak = false;
                                        if (y > 0)
                                            if (BmpNew[i + StartBlcak, y - 1] == 0xFFFFFF)
                                            {
                                                Beak = true;
                                            }
                                        if ((y + 1) < bmpY)
                                            if (BmpNew[i + StartBlcak, y + 1] == 0xFFFFFF)
                                            {
                                                Beak = true;
                                            }
                                        if (Beak) BmpNew[i + StartBlcak, y] = 0xFFFFFF;
                                    }
                            }
                        }
                        else
                        {
                            if (BlackLine)
                            {
                                if (CounterPix >= CountSizeLineOver)
                                    for (int i = 0; i < CounterPix; i++)
                                    {
                                        bool Beak = false;
                                        if (y > 0)
                                            if (BmpNew[i + StartBlcak, y - 1] == 0xFFFFFF)
                                            {
                                                Beak = true;
                                            }
                                        if ((y + 1) < bmpY)
                                            if (BmpNew[i + StartBlcak, y + 1] == 0xFFFFFF)
                                            {
                                                Beak = true;
                                            }
                                        if (Beak) BmpNew[i + StartBlcak, y] = 0xFFFFFF;
                                    }
                                BlackLine = false; CounterPix = 0;
                            }
                        }
                    }
                }
            }
            // The same for vertical runs, column by column, testing the pixels left and right.
            if (DeleteLineVertical == 1)
            {
                int CountSizeLineOver = ValueDeleteLineVertical * SmoothingLevel;
                for (int x = 0; x < bmpX; x++)
                    BmpNew[x, 0] = 0xFFFFFF;
                for (int x = 0; x < bmpX; x++)
                    BmpNew[x, bmpY - 1] = 0xFFFFFF;
                for (int y = 0; y < bmpY; y++)
                    BmpNew[0, y] = 0xFFFFFF;
                for (int y = 0; y < bmpY; y++)
                    BmpNew[bmpX - 1, y] = 0xFFFFFF;
                for (int x = 0; x < bmpX; x++)
                {
                    bool BlackLine = false;
                    int StartBlcak = 0, CounterPix = 0;
                    for (int y = 0; y < bmpY; y++)
                    {
                        if (BmpNew[x, y] == 0)
                        {
                            if (!BlackLine)
                            {
                                BlackLine = true; StartBlcak = y; CounterPix = 1;
                            }
                            else CounterPix++;
                            if ((y + 1) == bmpY)
                            {
                                if (CounterPix >= CountSizeLineOver)
                                    for (int i = 0; i < CounterPix; i++)
                                    {
                                        bool Beak = false;
                                        if (x > 0)
                                            if (BmpNew[x - 1, i + StartBlcak] == 0xFFFFFF)
                                            {
                                                Beak = true;
                                            }
                                        if ((x + 1) < bmpX)
                                            if (BmpNew[x + 1, i + StartBlcak] == 0xFFFFFF)
                                            {
                                                Beak = true;
                                            }
                                        if (Beak) BmpNew[x, i + StartBlcak] = 0xFFFFFF;
                                    }
                            }
                        }
                        else
                        {
                            if (BlackLine)
                            {
                                if (CounterPix >= CountSizeLineOver)
                                    for (int i = 0; i < CounterPix; i++)
                                    {
                                        bool Beak = false;
                                        if (x > 0)
                                            if (BmpNew[x - 1, i + StartBlcak] == 0xFFFFFF)
                                            {
                                                Beak = true;
                                            }
                                        if ((x + 1) < bmpX)
                                            if (BmpNew[x + 1, i + StartBlcak] == 0xFFFFFF)
                                            {
                                                Beak = true;
                                            }
                                        if (Beak) BmpNew[x, i + StartBlcak] = 0xFFFFFF;
                                    }
                                BlackLine = false; CounterPix = 0;
                            }
                        }
                    }
                }
            }
            // Segmentation starts from scratch, so the caller's lists are emptied here.
            line.Clear();
            var LinesCopy = new List<List<Line>>();
            SymbolPos.Clear();

            // Ink pixels per row; a text line is a maximal run of rows with ink, End exclusive.
            // Example: ink in rows 3 to 9 with row 10 blank gives Line(3, 10); a run reaching the
            // bottom ends at bmpY.
            int[] PointsHorizont = new int[bmpY];
            for (int y = 0; y < bmpY; y++)
            {
                for (int x = 0; x < bmpX; x++)
                {
                    if (BmpNew[x, y] == 0)
                        PointsHorizont[y]++;
                }
            }
            int BeginTmp = 0, EndTmp = 0;
            bool Begin = false;
            for (int y = 0; y < bmpY; y++)
            {
                if (!Begin)
                {
                    if (PointsHorizont[y] != 0)
                    {
                        Begin = true;
                        BeginTmp = y;
                    }
                }
                else if (Begin)
                {
                    if (PointsHorizont[y] == 0)
                    {
                        EndTmp = y;
                        Begin = false;
                        line.Add(new Line()
                        {
                            Begin = BeginTmp,
                            End = EndTmp
                        });

                    }
                }
            }
            if (Begin)
                line.Add(new Line()
                {
                    Begin = BeginTmp,
                    End = bmpY
                });
            if (MergeLines == 1)
            {
                for (int i = 0; i < line.Count - 1; i++)
                {
                    if (i + 2 < line.Count)
                    {
                        if ((line[i + 1].Begin - line[i].End) > (line[i + 2].Begin - line[i + 1].End))
                        {
                            continue;
                        }
                    }
                    float Factor; int FactorMax;
                    float LineFirst = line[i].End - line[i].Begin;
                    float LineSecond = line[i + 1].End - line[i + 1].Begin;
                    if (LineFirst >= LineSecond)
                    {
                        FactorMax = (int)(LineFirst / 2);
                        Factor = LineSecond / LineFirst;
                    }
                    else
                    {
                        FactorMax = (int)(LineSecond / 2);
                        Factor = LineFirst / LineSecond;
                    }
                    int Resumeli = line[i + 1].Begin - line[i].End;
                    if (((Factor) < 0.4) & (Resumeli <= FactorMax))
                    {
                        line[i].End = line[i + 1].End;
                        line.RemoveAt(i + 1);
                    }
                }
            }

            // For each line, ink per column within its rows; maximal column runs become the line's
            // glyph spans in LinesCopy, End exclusive.
            for (int i = 0; i < line.Count; i++)
            {
                LinesCopy.Add(new List<Line>());
                int[] PointsVertical = new int[bmpX];
                for (int x = 0; x < bmpX; x++)
                {
                    for (int y = line[i].Begin; y < line[i].End; y++)
                    {
                        if (BmpNew[x, y] == 0)
                            PointsVertical[x]++;
                    }
                }
                // Begin is reused for the column scan and must restart as false for each line.
                Begin = false;
                for (int x = 0; x < bmpX; x++)
                {
                    if (!Begin)
                    {
                        if (PointsVertical[x] != 0)
                        {
                            Begin = true;
                            BeginTmp = x;
                        }
                    }
                    else if (Begin)
                    {
                        if (PointsVertical[x] == 0)
                        {

                            EndTmp = x;
                            Begin = false;
                            LinesCopy[i].Add(new Line()
                            {
                                Begin = BeginTmp,
                                End = EndTmp
                            });

                        }
                    }
                }
                if (Begin)
                {
                    LinesCopy[i].Add(new Line()
                    {
                        Begin = BeginTmp,
                        End = bmpX
                    });

                }
            }
            for (int i = 0; i < line.Count; i++)
            {
                foreach (Line LineSymbols in LinesCopy[i])
                {
                    int CountSpace = 0;
                    for (int y = line[i].Begin; y < line[i].End; y++)
                    {
                        bool BeakLine = false;
                        for (int x = LineSymbols.Begin; x < LineSymbols.End; x++)
                        {
                            if (BmpNew[x, y] == 0)
                            {
                                BeakLine = true;
                                break;
                            }
                        }
                        if (!BeakLine)
                            CountSpace++;
                        else break;
                    }
                    int CountSpace2 = 0;
                    // Every span has ink somewhere in its line, so both trims stop at an ink row.
                    for (int y = line[i].End - 1; y > line[i].Begin; y--)
                    {
                        bool BeakLine = false;
                        for (int x = LineSymbols.Begin; x < LineSymbols.End; x++)
                        {
                            if (BmpNew[x, y] == 0)
                            {
                                BeakLine = true;
                                break;
                            }
                        }
                        if (!BeakLine)
                            CountSpace2++;
                        else break;
                    }
                    int Vx = LineSymbols.Begin;
                    int Vy = line[i].Begin + CountSpace;
                    int Vwidth = LineSymbols.End - Vx;
                    int Vheight = (line[i].End - CountSpace2) - Vy;
                    SymbolPos.Add(new Rectangle(Vx, Vy, Vwidth, Vheight));
                }
            }
            // Writes BmpNew back as opaque B, G, R, A bytes; the y * bmpX * 4 offset assumes no
            // row padding, which holds at four bytes per pixel.
            for (int y = 0; y < bmpY; y++)
            {
                for (int x = 0; x < bmpX; x++)
                {
                    int bits = y * (bmpX * 4) + (x) * 4;
                    rgbValues2[bits + 3] = 255;
                    rgbValues2[bits + 2] = (byte)(BmpNew[x, y] & 0xff);
                    rgbValues2[bits + 1] = (byte)((BmpNew[x, y] >> 8) & 0xff);
                    rgbValues2[bits] = (byte)(BmpNew[x, y] >> 16);
                }
            }
            // The bytes go back into the locked canvas, and only after UnlockBits does the bitmap
            // hold them.
            System.Runtime.InteropServices.Marshal.Copy(rgbValues2, 0, ptr2, bytes2);
            SmoothingOutPut.UnlockBits(bmpData2);
            // Graphics, brushes and the input copy are freed; SmoothingOutPut is handed to the
            // caller.
            GSmoothingOutPut.Dispose();
            Copyimg.Dispose();
            BrushBlack.Dispose();
            BrushWhite.Dispose();
            return SmoothingOutPut;
        }
        /// <summary>
        /// Runs BlackWhite and stores its bitmap in Output; line and SymbolPos are refilled on the
        /// way.
        /// </summary>
        private static void CallBlackWhite(Bitmap img, int Filter, int FilterR, int FilterG, int FilterB,
            int Smoothing, int SmoothingLevel, int SmoothingGaus, int SmoothingFilter,
            int DeleteLineHorizontal, int ValueDeleteLineHorizontal, int DeleteLineVertical, int ValueDeleteLineVertical,
            int RemoveNoise1, int ValuRemoveNoise1, int RemoveNoise2, int ValuRemoveNoise2, int RemoveNoise3, int ValueRemoveNoise3,
            int Inversion, int MergeLines, Color[] ColorText, Color[] ColorFon, int TextDeviation, int FonDeviation, int ValueTextDeviation, int ValueFonDeviation,
            ref Bitmap Output, List<Line> line, List<Rectangle> SymbolPos, int CheckBoxSharpnessChecked, int SharpnessInversion, int[] CoreScrollBar, int[] CoreDeleteFon, int[] TextBoxCore)
        {
            Output = BlackWhite(img, Filter, FilterR, FilterG, FilterB,
                Smoothing, SmoothingLevel, SmoothingGaus, SmoothingFilter,
                DeleteLineHorizontal, ValueDeleteLineHorizontal, DeleteLineVertical, ValueDeleteLineVertical,
                RemoveNoise1, ValuRemoveNoise1, RemoveNoise2, ValuRemoveNoise2, RemoveNoise3, ValueRemoveNoise3,
                Inversion, MergeLines, ColorText, ColorFon, TextDeviation, FonDeviation, ValueTextDeviation, ValueFonDeviation,
                SymbolPos, line, CheckBoxSharpnessChecked, SharpnessInversion, CoreScrollBar, CoreDeleteFon, TextBoxCore);
        }
        /// <summary>
        /// Recognises every box in SymbolPos on OutPutCopy. One task per box runs TaskRecognize on
        /// cropped copies, and the results are joined in box order, dropping boxes absorbed by a
        /// join. With the contour option, low-scoring plain symbols are cut into contours,
        /// recognised again on a strip built from them, and replaced by the pieces mapped back to
        /// OutPutCopy coordinates. RecognizeRecursion is 0 from Recognize and 1 in that second
        /// pass; above 1 nothing is done.
        /// </summary>
        private static List<Symbols> RecognizeTextFunction(Bitmap OutPutCopy, List<Line> line, List<Rectangle> SymbolPos,
                 int RecognizeRecursion,
                 int IntellectMerge, int IntellectSplit, int IntellectMergeUp, int IntellectSplitContour,
                 int TypeRus, int TypeEn, int TypeNum, int TypeOther, int SmoothingLevel, int Intellect, int IntellectAccuracy, int IntellectVersion, int IntellectThroughPixel,
                 List<BaseSymbolStruct> BaseSymbol,
                 bool checkBoxSkipSymbolsChecked, int TextBoxSkipText, List<AllPixel> allPixels, Size MinSize, List<char> ListDoubleSymbols
            )
        {
            var ListSymbols = new List<Symbols>();
            if (SymbolPos.Count < 1) return ListSymbols;
            if (OutPutCopy == null) return ListSymbols;
            if (RecognizeRecursion > 1) return ListSymbols;
            int CountSymbolPos = SymbolPos.Count;
            // Tasks are created unstarted and started one by one; all are awaited before any
            // result is read.
            Task<List<Symbols>>[] TaskNum = new Task<List<Symbols>>[CountSymbolPos];
            for (int i = 0; i < CountSymbolPos; i++)
            {
                // The lambdas capture variables, and a for loop's i is one variable for all
                // iterations, so each task gets its own copy here; without it the tasks could read
                // a later index.
                int ilocal = i;
                Rectangle PlusPos1 = Rectangle.Empty;
                SymbolSize(i, 0, ref PlusPos1, SymbolPos, line);
                // Each task gets its own crops, which TaskRecognize disposes; OutPutCopy is only
                // cloned from.
                Bitmap OutputTmp1 = OutPutCopy.Clone(PlusPos1, OutPutCopy.PixelFormat);

                // With every intellect option off only the plain crop is made.
                if ((IntellectMerge == 0) & (IntellectSplit == 0) & (IntellectMergeUp == 0) & (IntellectSplitContour == 0))
                {
                    TaskNum[i] = new Task<List<Symbols>>(() =>
                   TaskRecognize(Convert.ToBoolean(TypeRus), Convert.ToBoolean(TypeEn), Convert.ToBoolean(TypeNum), Convert.ToBoolean(TypeOther),
                        SmoothingLevel, Intellect,
                        IntellectAccuracy,
                        Convert.ToBoolean(IntellectMerge), Convert.ToBoolean(IntellectMergeUp),
                        Convert.ToBoolean(IntellectSplit), Convert.ToBoolean(IntellectVersion),
                        BaseSymbol, ilocal,
                        PlusPos1, OutputTmp1,
                        Rectangle.Empty, null,
                        Rectangle.Empty, null,
                        Rectangle.Empty, null,
                        Rectangle.Empty, null, null,
                        checkBoxSkipSymbolsChecked, TextBoxSkipText,
                        Convert.ToBoolean(IntellectThroughPixel), allPixels,
                        SymbolPos, MinSize, ListDoubleSymbols));
                }
                else
                {
                    // Crops for the joins: PlusPos2 is the box joined with the next glyph,
                    // PlusPos3 the next glyph alone (only with the merge option and a next box),
                    // PlusPos4 the box joined with a glyph above.
                    Rectangle PlusPos2 = Rectangle.Empty;
                    SymbolSize(i, 1, ref PlusPos2, SymbolPos, line);
                    Bitmap OutputTmp2 = OutPutCopy.Clone(PlusPos2, OutPutCopy.PixelFormat);
                    Rectangle PlusPos3 = Rectangle.Empty;
                    Bitmap OutputTmp3 = null;
                    if (IntellectMerge == 1)
                        if (i + 1 < CountSymbolPos)
                        {
                            SymbolSize(i + 1, 0, ref PlusPos3, SymbolPos, line);
                            OutputTmp3 = OutPutCopy.Clone(PlusPos3, OutPutCopy.PixelFormat);
                        }
                    Rectangle PlusPos4 = Rectangle.Empty;
                    SymbolSize(i, 5, ref PlusPos4, SymbolPos, line);
                    Bitmap OutputTmp4 = OutPutCopy.Clone(PlusPos4, OutPutCopy.PixelFormat);
                    Rectangle PlusPos5 = Rectangle.Empty;
                    Bitmap OutputTmp5 = null;
                    // When mode 5 found an upper glyph PlusPos4 differs from the plain box, and
                    // PlusPos5 is taken from the first box in list order that overlaps PlusPos4.
                    if (!PlusPos4.Equals(PlusPos1))
                    {
                        int Index4 = -1;
                        for (int I = 0; I < CountSymbolPos; I++)
                        {
                            if (PlusPos4.IntersectsWith(SymbolPos[I]))
                            {
                                Index4 = I;
                                break;
                            }
                        }
                        SymbolSize(Index4, 0, ref PlusPos5, SymbolPos, line);
                        OutputTmp5 = OutPutCopy.Clone(PlusPos5, OutPutCopy.PixelFormat);
                    }
                    // A full copy for the split search, one per task since TaskRecognize disposes
                    // it.
                    Bitmap OutputTmp6 = (Bitmap)OutPutCopy.Clone();

                    TaskNum[i] = new Task<List<Symbols>>(() =>
                    TaskRecognize(Convert.ToBoolean(TypeRus), Convert.ToBoolean(TypeEn), Convert.ToBoolean(TypeNum), Convert.ToBoolean(TypeOther),
                        SmoothingLevel, Intellect,
                        IntellectAccuracy,
                        Convert.ToBoolean(IntellectMerge), Convert.ToBoolean(IntellectMergeUp),
                        Convert.ToBoolean(IntellectSplit), Convert.ToBoolean(IntellectVersion),
                        BaseSymbol, ilocal,
                        PlusPos1, OutputTmp1,
                        PlusPos2, OutputTmp2,
                        PlusPos3, OutputTmp3,
                        PlusPos4, OutputTmp4,
                        PlusPos5, OutputTmp5, OutputTmp6,
                        checkBoxSkipSymbolsChecked, TextBoxSkipText,
                        Convert.ToBoolean(IntellectThroughPixel), allPixels,
                        SymbolPos, MinSize, ListDoubleSymbols));
                }
                TaskNum[i].Start();
            }
            Task.WaitAll(TaskNum);
            for (int i = 0; i < CountSymbolPos; i++)
            {
                List<Symbols> Ls = TaskNum[i].Result;
                if (Ls.Count == 0)
                    continue;
                // A single symbol is skipped when a later box's result is an upward join (type 3)
                // that overlaps it, since that joined symbol already covers it. After a join with
                // the next box (type 1), the next box is skipped.
                if (Ls.Count == 1)
                {
                    bool InsertSkip = false;
                    for (int J = i + 1; J < CountSymbolPos; J++)
                    {
                        List<Symbols> TmpLs = TaskNum[J].Result;
                        if (TmpLs.Count == 1)
                        {
                            if (TmpLs[0].TypeSymbol == 3)
                            {
                                Rectangle TmpRec1 = new Rectangle(Ls[0].Location.X, Ls[0].Location.Y, Ls[0].Width, Ls[0].Height);
                                Rectangle TmpRec2 = new Rectangle(TmpLs[0].Location.X, TmpLs[0].Location.Y, TmpLs[0].Width, TmpLs[0].Height);
                                if (TmpRec1.IntersectsWith(TmpRec2))
                                {
                                    InsertSkip = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (InsertSkip) continue;
                    ListSymbols.Add(Ls[0]);
                    if (Ls[0].TypeSymbol == 1)
                        i++;
                }
                else
                {
                    // Several symbols come from an accepted split and are all kept.
                    for (int J = 0; J < Ls.Count; J++)
                        ListSymbols.Add(Ls[J]);
                }
            }
            for (int i = 0; i < CountSymbolPos; i++) TaskNum[i].Dispose();
            // Contour pass, first level only: each plain symbol (type 0) scoring under Intellect /
            // 100 is cut from OutPutCopy and split into blobs by FindRegion.
            if (IntellectSplitContour == 1)
                if (RecognizeRecursion == 0)
                    for (int i = 0; i < ListSymbols.Count; i++)
                    {
                        if ((ListSymbols[i].Percent < (Intellect / 100f)) & (ListSymbols[i].TypeSymbol == 0))
                        {
                            Bitmap TestImg = OutPutCopy
                                .Clone(new Rectangle(ListSymbols[i].Location.X, ListSymbols[i].Location.Y, ListSymbols[i].Width, ListSymbols[i].Height), OutPutCopy.PixelFormat);
                            RecognizeRecursion++;
                            var ListSymbolsTmp = new List<Bitmap>();
                            var ContourImgTest = FindRegion(TestImg, ListSymbols[i].Location, ListSymbols[i].Width, ListSymbols[i].Height);
                            // No contour found: the symbol stays as it is.
                            if (ContourImgTest.Count == 0)
                                continue;
                            for (int J = 0; J < ContourImgTest.Count; J++)
                                ListSymbolsTmp.Add(ContourImgTest[J].ImageSymbol);
                            var TmpSymPos = new List<Rectangle>();
                            var TmpNumPos = new List<int>();
                            Bitmap BmpImgNew = null;
                            // The contour images go side by side on a strip with a single line
                            // covering its full height; with only one line SymbolSize mode 5 finds
                            // no line above, so the second pass never makes an upward join.
                            CreateBitmapFromList(ListSymbolsTmp, ref BmpImgNew, TmpSymPos, TmpNumPos);
                            var TmpLine = new List<Line>() { new Line() { Begin = 0, End = BmpImgNew.Height } };
                            // RecognizeRecursion is 1 here, which keeps the second pass from
                            // running a contour pass of its own.
                            var SymbolsSub = RecognizeTextFunction(BmpImgNew, TmpLine, TmpSymPos,
                                RecognizeRecursion, IntellectMerge, IntellectSplit, IntellectMergeUp, IntellectSplitContour,
                                TypeRus, TypeEn, TypeNum, TypeOther, SmoothingLevel, Intellect, IntellectAccuracy, IntellectVersion, IntellectThroughPixel,
                                BaseSymbol, checkBoxSkipSymbolsChecked, TextBoxSkipText, allPixels, MinSize, ListDoubleSymbols);
                            RecognizeRecursion = 0;
                            // The symbol is replaced only when the strip yields more than one
                            // symbol. J walks the contours while J2 walks the strip's symbols:
                            // type 0 is one whole contour, type 1 two joined contours, type 2 a
                            // split piece of one contour. Positions are the contour's box in the
                            // crop (RectangleSymbol less the one-pixel margin) plus the symbol's
                            // location in OutPutCopy; split pieces also add their strip X less the
                            // contour's strip X.
                            if (SymbolsSub.Count > 1)
                            {
                                List<Symbols> SymbolsInput = new List<Symbols>();
                                for (int J = 0, J2 = 0; J2 < SymbolsSub.Count; J2++)
                                {
                                    if (SymbolsSub[J2].TypeSymbol == 2)
                                    {
                                        SymbolsInput.Add(new Symbols()
                                        {
                                            Symbol = SymbolsSub[J2].Symbol,
                                            Percent = SymbolsSub[J2].Percent,
                                            Location = new Point(ContourImgTest[J].RectangleSymbol.X - 1 +
                                              SymbolsSub[J2].Location.X - TmpNumPos[J] + ListSymbols[i].Location.X, ContourImgTest[J].RectangleSymbol.Y - 1 +
                                              SymbolsSub[J2].Location.Y + ListSymbols[i].Location.Y),
                                            Width = SymbolsSub[J2].Width,
                                            Height = SymbolsSub[J2].Height,
                                            TypeSymbol = 6
                                        });
                                        // The next piece belongs to the next contour when it is a
                                        // whole contour (type 0) or starts more than one pixel
                                        // past this piece's right edge. Example: a piece at X 15
                                        // and 6 wide ends at 21, so a following piece at X 23
                                        // moves J on.
                                        if ((J2 + 1) < SymbolsSub.Count)
                                            if ((SymbolsSub[J2 + 1].TypeSymbol == 0) || ((SymbolsSub[J2 + 1].Location.X) > (SymbolsSub[J2].Location.X + SymbolsSub[J2].Width + 1)))
                                                J++;
                                    }
                                    else if (SymbolsSub[J2].TypeSymbol == 0)
                                    {
                                        SymbolsInput.Add(new Symbols()
                                        {
                                            Symbol = SymbolsSub[J2].Symbol,
                                            Percent = SymbolsSub[J2].Percent,
                                            Location = new Point(ContourImgTest[J].RectangleSymbol.X - 1 +
                                              ListSymbols[i].Location.X, ContourImgTest[J].RectangleSymbol.Y - 1 +
                                              ListSymbols[i].Location.Y),
                                            Width = ListSymbolsTmp[J].Width,
                                            Height = ListSymbolsTmp[J].Height,
                                            TypeSymbol = 4
                                        });
                                        J++;
                                    }

                                    else if (SymbolsSub[J2].TypeSymbol == 1)
                                    {
                                        SymbolsInput.Add(new Symbols()
                                        {
                                            Symbol = SymbolsSub[J2].Symbol,
                                            Percent = SymbolsSub[J2].Percent,
                                            Location = new Point(ContourImgTest[J].RectangleSymbol.X - 1 +
                                              ListSymbols[i].Location.X, ContourImgTest[J].RectangleSymbol.Y - 1 +
                                              ListSymbols[i].Location.Y),
                                            Width = SymbolsSub[J2].Width,
                                            Height = SymbolsSub[J2].Height,
                                            TypeSymbol = 4
                                        });
                                        J += 2;
                                    }
                                }
                                // Pieces are sorted left to right and take the original symbol's
                                // place; i then advances by SymbolsSub.Count - 1 before the loop's
                                // own step.
                                SymbolsInput.Sort((x1, x2) => x1.Location.X.CompareTo(x2.Location.X));
                                ListSymbols.RemoveAt(i);
                                ListSymbols.InsertRange(i, SymbolsInput);
                                i += SymbolsSub.Count - 1;
                            }

                            // ListSymbolsTmp holds the contours' own images, so disposing each
                            // contour's image and path frees all the temporaries.
                            for (int I = 0; I < ContourImgTest.Count; I++)
                            {
                                ContourImgTest[I].ImageSymbol.Dispose();
                                ContourImgTest[I].GraphicsPathSymbol.Dispose();
                            }
                            BmpImgNew.Dispose();
                            TestImg.Dispose();
                        }
                    }
            // Any symbol other than an upward join that overlaps an upward join (type 3) is
            // removed, which also catches boxes listed after the joined one and split or contour
            // pieces; I-- keeps the index on the entry that moved into the freed slot.
            for (int I = 0; I < ListSymbols.Count; I++)
            {
                if (ListSymbols[I].TypeSymbol != 3)
                {
                    bool deleteBeak = false;
                    Rectangle RectangleSymbol = new Rectangle(ListSymbols[I].Location, new Size(ListSymbols[I].Width, ListSymbols[I].Height));
                    for (int J = 0; J < ListSymbols.Count; J++)
                    {
                        if (ListSymbols[J].TypeSymbol == 3)
                        {
                            Rectangle ExitS = new Rectangle(ListSymbols[J].Location, new Size(ListSymbols[J].Width, ListSymbols[J].Height));
                            if (RectangleSymbol.IntersectsWith(ExitS))
                            {
                                deleteBeak = true;
                                break;
                            }
                        }
                    }
                    if (deleteBeak)
                    {
                        ListSymbols.RemoveAt(I);
                        I--;
                    }
                }
            }
            return ListSymbols;
        }
        /// <summary>
        /// Applies a 3×3 kernel to pixels bright enough and settles the rest. TextBoxCore holds
        /// nine weights row by row, top-left to bottom-right, in the order of around. A pixel whose
        /// R, G and B are all at or above CoreScrollBar's thresholds gets the weighted sum of its
        /// neighbourhood per channel, clamped to 0..255; neighbours outside the image add nothing.
        /// ImgArray is overwritten with the result.
        /// </summary>
        public static void SharpnessFilter(ref int[,] ImgArray, int[] TextBoxCore, int[] CoreDeleteFon, int[] CoreScrollBar, int Inversion)
        {
            int[,] around = new int[9, 2] { { -1, -1 }, { 0, -1 }, { 1, -1 }, { -1, 0 }, { 0, 0 }, { 1, 0 }, { -1, 1 }, { 0, 1 }, { 1, 1 } };
            int CDeleteFon = 0;
            // 0 keeps other pixels as they are, 1 makes them black, 2 white; index 2 is checked
            // last, so it wins when both are set.
            if (CoreDeleteFon[1] == 1) CDeleteFon = 1;
            if (CoreDeleteFon[2] == 1) CDeleteFon = 2;
            int maxX = ImgArray.GetUpperBound(0) + 1;
            int maxY = ImgArray.GetUpperBound(1) + 1;
            // Optional inversion of every channel first, in place, so the thresholds and kernel
            // see the inverted colours; 255 - red turns red 30 into 225.
            if (Inversion == 1)
                for (int y = 0; y < maxX; y++)
                {
                    for (int x = 0; x < maxY; x++)
                    {
                        int red = (ImgArray[y, x] & 0xFF);
                        int green = ((ImgArray[y, x] >> 8) & 0xFF);
                        int blue = ((ImgArray[y, x] >> 16));
                        ImgArray[y, x] = (255 - red) + ((255 - green) << 8) + ((255 - blue) << 16);
                    }
                }
            // Results go to a separate array so every sum uses original neighbour values; they are
            // copied back at the end. Example with weights 0, -1, 0, -1, 5, -1, 0, -1, 0: a centre
            // of 100 with four edge neighbours of 80 gives 500 - 320 = 180.
            int[,] NewImgArray = new int[maxX, maxY];
            int Red = CoreScrollBar[0], Green = CoreScrollBar[1], Blue = CoreScrollBar[2];
            for (int y = 0; y < maxY; y++)
            {
                for (int x = 0; x < maxX; x++)
                {
                    int red = (ImgArray[x, y] & 0xFF);
                    int green = ((ImgArray[x, y] >> 8) & 0xFF);
                    int blue = ((ImgArray[x, y] >> 16));
                    if (red >= Red & green >= Green & blue >= Blue)
                    {
                        int tmpRed = 0, tmpGreen = 0, tmpBlue = 0;
                        for (int i = 0; i < 9; i++)
                        {
                            if (x + around[i, 0] >= 0 & x + around[i, 0] < maxX & y + around[i, 1] >= 0 & y + around[i, 1] < maxY)
                            {
                                tmpRed += (ImgArray[x + around[i, 0], y + around[i, 1]] & 0xFF) * TextBoxCore[i];
                                tmpGreen += ((ImgArray[x + around[i, 0], y + around[i, 1]] >> 8) & 0xFF) * TextBoxCore[i];
                                tmpBlue += ((ImgArray[x + around[i, 0], y + around[i, 1]] >> 16)) * TextBoxCore[i];
                            }
                        }
                        // Sums are clamped per channel, so -40 becomes 0 and 300 becomes 255,
                        // keeping each channel within one byte of the packed value.
                        if (tmpRed < 0) tmpRed = 0;
                        if (tmpGreen < 0) tmpGreen = 0;
                        if (tmpBlue < 0) tmpBlue = 0;
                        if (tmpRed > 255) tmpRed = 255;
                        if (tmpGreen > 255) tmpGreen = 255;
                        if (tmpBlue > 255) tmpBlue = 255;
                        // Packed as R + G·256 + B·65536, like the rest of the class.
                        NewImgArray[x, y] = tmpRed + (tmpGreen * 256) + (tmpBlue * 65536);
                    }
                    else
                    {
                        if (CDeleteFon == 0) NewImgArray[x, y] = ImgArray[x, y];
                        else if (CDeleteFon == 1) NewImgArray[x, y] = 0;
                        else NewImgArray[x, y] = 0xffffff;
                    }
                }
            }
            // Copying back element by element fills the caller's array itself.
            for (int y = 0; y < maxY; y++)
            {
                for (int x = 0; x < maxX; x++)
                    ImgArray[x, y] = NewImgArray[x, y];
            }
        }
    }
}
