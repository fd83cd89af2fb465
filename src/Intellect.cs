/*
 * Splits one wide region, SymbolPos[index] of OutputTmp, into separate characters by matching
 * cropped pieces against the reference list BaseSymbol. SeparateSymbols picks one of two
 * strategies. SeparationImageV1 tries every two-way cut at a fixed step and keeps the best-scoring
 * pair. SeparationImageV2 peels characters off the left edge one at a time until nothing is left.
 * Both turn each crop into a character string with ReadText.ImageToString and score it against
 * BaseSymbol entries by aspect ratio, center-of-mass distance and agreement at each of 256
 * positions, using allPixels at the same index for the per-entry totals. Results are Symbols with
 * scores divided by 100 and TypeSymbol 2, or an empty list when no split qualifies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using BaseSymbolStruct = psClick.Readtext.BaseSymbolStruct;

namespace psClick
{
    public class Line
    {
        public int Begin;
        public int End;
    }

    /// <summary>
    /// Holds no fields. Every method works only on its arguments and the static ReadText helpers,
    /// so results depend only on what the caller passes in.
    /// </summary>
    public static class Intellect
    {
        /// <summary>
        /// Cuts the region into a left and a right part at every multiple of Increase and
        /// recognizes each part with RecognizeSeparation. A cut counts only if both parts reach
        /// ScrollIntellectAccuracy. Among all such cuts, the pair with the highest summed score
        /// wins. The result holds either two symbols or none.
        /// </summary>
        private static List<Symbols> SeparationImageV1(int index, Bitmap OutputTmp, float ScrollIntellectAccuracy,
            List<BaseSymbolStruct> BaseSymbol, List<Rectangle> SymbolPos, bool TypeRusChecked, bool TypeEnChecked,
            bool TypeNumChecked, bool TypeOtherChecked, int Increase,
            bool checkBoxSkipSymbolsChecked, int TextBoxSkipText, bool IntellectThroughPixel,
            List<AllPixel> allPixels, Size MinSize)
        {
            List<Symbols> Output = new List<Symbols>();

            // Integer division sets the step count, e.g. Width 40 and Increase 4 give 10 steps, so
            // cuts fall at 4, 8, … 36 pixels from the left edge.
            int loopCount = SymbolPos[index].Width / Increase;

            // Every qualifying left/right pair is collected here, and the best one is chosen only
            // after all cuts have been tried.
            var sr = new List<SymbolSeparation>();

            // These accumulators start at zero with '\0', so only a candidate whose summed score
            // is above 0 can replace them.
            float Ratio1 = 0;
            char Symbol1 = '\0';
            float Ratio2 = 0;
            char Symbol2 = '\0';
            Rectangle rectSym1 = new Rectangle();
            Rectangle rectSym2 = new Rectangle();

            // Starting at 1 and stopping before loopCount means both the left and the right part
            // are at least one step wide.
            for (int i = 1; i < loopCount; i++)
            {
                Rectangle ReCrop = new Rectangle(
                    SymbolPos[index].X,
                    SymbolPos[index].Y,
                    i * Increase,
                    SymbolPos[index].Height
                );
                // The crop is recalculated against the bitmap before the size checks, so MinSize
                // is tested on the adjusted rectangle rather than the nominal one.
                ReadText.NewSymbolSizeCalculate(ref ReCrop, OutputTmp);

                // The left part is measured after adjustment, but the right part only by its
                // nominal width (loopCount - i) * Increase, so a cut too close to either edge is
                // skipped.
                if (ReCrop.Width < MinSize.Width || (loopCount - i) * Increase < MinSize.Width)
                    continue;

                if (ReCrop.Height < MinSize.Height)
                    continue;

                // The rectangle passed on keeps the nominal width i * Increase with the adjusted Y
                // and Height, so the aspect ratio in RecognizeSeparation uses the untrimmed width.
                Rectangle rectSymbol = new Rectangle(ReCrop.X, ReCrop.Y, i * Increase, ReCrop.Height);
                
                // Each crop is converted to its string form and disposed at once, so no bitmap
                // outlives one iteration.
                Bitmap bmpImage3 = OutputTmp.Clone(ReCrop, OutputTmp.PixelFormat);
                string SymbolStr = ReadText.ImageToString(bmpImage3);
                bmpImage3.Dispose();

                rectSym1 = rectSymbol;
                RecognizeSymbolSeparation resS1 = RecognizeSeparation(SymbolStr, rectSym1, TypeRusChecked, TypeEnChecked,
                    TypeNumChecked, TypeOtherChecked,
                    BaseSymbol, checkBoxSkipSymbolsChecked, TextBoxSkipText, allPixels);

                // Ratio is a percentage and the accuracy is a fraction, e.g. a score of 72 gives
                // 0.72 and passes an accuracy of 0.7.
                if (resS1.Ratio / 100 >= ScrollIntellectAccuracy)
                {
                    // The right part starts exactly at the cut, on the same top row and with the
                    // same height as the original region.
                    ReCrop = new Rectangle(
                        SymbolPos[index].X + i * Increase,
                        SymbolPos[index].Y,
                        (loopCount - i) * Increase,
                        SymbolPos[index].Height
                    );
                    ReadText.NewSymbolSizeCalculate(ref ReCrop, OutputTmp);

                    // This continue also skips the through-pixel attempt below for the same cut.
                    if (ReCrop.Height < MinSize.Height)
                        continue;

                    rectSymbol = new Rectangle(ReCrop.X, ReCrop.Y, (loopCount - i) * Increase, ReCrop.Height);

                    Bitmap bmpImage4 = OutputTmp.Clone(ReCrop, OutputTmp.PixelFormat);
                    SymbolStr = ReadText.ImageToString(bmpImage4);
                    bmpImage4.Dispose();

                    rectSym2 = rectSymbol;
                    var resS2 = RecognizeSeparation(SymbolStr, rectSym2, TypeRusChecked, TypeEnChecked,
                        TypeNumChecked, TypeOtherChecked, BaseSymbol, checkBoxSkipSymbolsChecked, TextBoxSkipText,
                        allPixels);

                    if (resS2.Ratio / 100 >= ScrollIntellectAccuracy)
                    {
                        // The left result resS1 is paired with this right result, and rectangles
                        // are taken from the recognition results so the chosen pair carries its
                        // own positions.
                        var SS = new SymbolSeparation()
                        {
                            Ratio1 = resS1.Ratio,
                            Ratio2 = resS2.Ratio,
                            Symbol1 = resS1.Symbol,
                            Symbol2 = resS2.Symbol,
                            Rect1 = resS1.Rect,
                            Rect2 = resS2.Rect
                        };
                        sr.Add(SS);
                    }


                    // A second right part is tried that starts one step further, leaving an
                    // Increase-wide gap between the parts, e.g. Increase 4 and i 3 start it at
                    // X+16 instead of X+12. The left result is reused.
                    if (IntellectThroughPixel)
                    {
                        // Without this guard the shifted right part would have zero width when the
                        // cut is on the last step.
                        if (loopCount - i - 1 > 0)
                        {
                            ReCrop = new Rectangle(
                                SymbolPos[index].X + (i + 1) * Increase,
                                SymbolPos[index].Y,
                                (loopCount - i - 1) * Increase,
                                SymbolPos[index].Height
                            );
                            ReadText.NewSymbolSizeCalculate(ref ReCrop, OutputTmp);

                            if (ReCrop.Height < MinSize.Height)
                                continue;

                            rectSymbol = new Rectangle(ReCrop.X, ReCrop.Y, (loopCount - i - 1) * Increase, ReCrop.Height);

                            bmpImage4 = OutputTmp.Clone(ReCrop, OutputTmp.PixelFormat);
                            SymbolStr = ReadText.ImageToString(bmpImage4);
                            bmpImage4.Dispose();

                            rectSym2 = rectSymbol;
                            resS2 = RecognizeSeparation(SymbolStr, rectSym2, TypeRusChecked, TypeEnChecked, TypeNumChecked, TypeOtherChecked,
                                BaseSymbol, checkBoxSkipSymbolsChecked, TextBoxSkipText, allPixels);

                            if (resS2.Ratio / 100 >= ScrollIntellectAccuracy)
                            {
                                var SS = new SymbolSeparation()
                                {
                                    Ratio1 = resS1.Ratio,
                                    Ratio2 = resS2.Ratio,
                                    Symbol1 = resS1.Symbol,
                                    Symbol2 = resS2.Symbol,
                                    Rect1 = resS1.Rect,
                                    Rect2 = resS2.Rect
                                };
                                sr.Add(SS);
                            }
                        }
                    }
                }
            }

            // Picks the pair with the largest Ratio1 + Ratio2. The comparison is strict, so among
            // equal sums the earliest cut in sr wins.
            for (int j = 0; j < sr.Count; j++)
            {
                if (sr[j].Ratio1 + sr[j].Ratio2 > Ratio1 + Ratio2)
                {
                    Ratio1 = sr[j].Ratio1;
                    Ratio2 = sr[j].Ratio2;
                    Symbol1 = sr[j].Symbol1;
                    Symbol2 = sr[j].Symbol2;
                    rectSym1 = sr[j].Rect1;
                    rectSym2 = sr[j].Rect2;
                }
            }

            // '\0' here means no pair was selected, and the output stays empty.
            if (Symbol1 != '\0')
            {
                // Both symbols are emitted in left-to-right order with scores scaled back to
                // fractions, e.g. 85 becomes 0.85.
                Output.Add(new Symbols()
                {
                    Symbol = Symbol1,
                    Percent = Ratio1 / 100,
                    Location = rectSym1.Location,
                    Width = rectSym1.Width,
                    Height = rectSym1.Height,
                    TypeSymbol = 2
                });
                Output.Add(new Symbols()
                {
                    Symbol = Symbol2,
                    Percent = Ratio2 / 100,
                    Location = rectSym2.Location,
                    Width = rectSym2.Width,
                    Height = rectSym2.Height,
                    TypeSymbol = 2
                });
            }

            return Output;
        }

        /// <summary>
        /// Greedily reads characters from left to right. For each remaining strip it tests prefixes
        /// of growing width, keeps the best-scoring width and character, and then cuts that width
        /// off before repeating. If no prefix reaches the accuracy, the whole remainder is
        /// recognized as a single last character. A remainder below MinSize at any point discards
        /// every symbol found so far and returns an empty list.
        /// </summary>
        private static List<Symbols> SeparationImageV2(int index, Bitmap OutputTmp, float ScrollIntellectAccuracy,
            List<BaseSymbolStruct> BaseSymbol, List<Rectangle> SymbolPos, bool TypeRusChecked, bool TypeEnChecked,
            bool TypeNumChecked, bool TypeOtherChecked, List<AllPixel> allPixels, Size MinSize)
        {
            List<Symbols> Output = new List<Symbols>();

            int loopBaseChar = BaseSymbol.Count;

            // ssX and ssY are the offsets of the current strip inside SymbolPos[index]. Emitted
            // locations add them to the region's origin.
            var ssX = 0;
            var ssY = 0;

            var rectSS = new Rectangle(SymbolPos[index].X, SymbolPos[index].Y, SymbolPos[index].Width,
                SymbolPos[index].Height);

            // curBmp is owned by this method. Each replacement disposes the previous bitmap, and
            // every exit path disposes the last one.
            Bitmap curBmp = OutputTmp.Clone(rectSS, OutputTmp.PixelFormat);

            while (true)
            {
                // Starting at -999 lets the first scored candidate replace it. It is not reset
                // between columns, so it always holds the best score over all widths scanned so
                // far.
                float ratioSym1 = -999;
                char symSym1 = ' ';

                // The widest prefix tried is the strip height times BaseSymbol[0].Ratio, rounded
                // up and capped at the strip width, e.g. height 20 and ratio 0.6 give 12 prefixes.
                int cropCount = (int) Math.Ceiling(curBmp.Height * BaseSymbol[0].Ratio);

                if (cropCount > curBmp.Width)
                    cropCount = curBmp.Width;

                Bitmap[] curBmpA = new Bitmap[cropCount];
                Bitmap[] bitMaps = new Bitmap[cropCount];
                string[] symbolsA = new string[cropCount];
                float[] ratioA = new float[cropCount];
                int[] imgH = new int[cropCount];
                int[] imgY = new int[cropCount];

                // Prefix k is k+1 pixels wide and spans the full strip height, so array index k
                // always corresponds to width k+1 in the loops below.
                for (int k = 0; k < cropCount; k++)
                {
                    Rectangle cropRct = new Rectangle(
                        0,
                        0,
                        k + 1,
                        rectSS.Height
                    );

                    curBmpA[k] = curBmp.Clone(cropRct, OutputTmp.PixelFormat);
                }

                for (int k = 0; k < cropCount; k++)
                {
                    Rectangle cropRct = new Rectangle(
                        0,
                        0,
                        k + 1,
                        rectSS.Height
                    );

                    // Each prefix is adjusted inside its own copy before conversion. Its string,
                    // aspect ratio, adjusted height and Y offset are stored per index, and both
                    // bitmaps are released in the same pass.
                    ReadText.NewSymbolSizeCalculate(ref cropRct, curBmpA[k]);

                    bitMaps[k] = curBmpA[k].Clone(cropRct, OutputTmp.PixelFormat);

                    symbolsA[k] = ReadText.ImageToString(bitMaps[k]);

                    ratioA[k] = (float) bitMaps[k].Width / (float) bitMaps[k].Height;
                    imgH[k] = cropRct.Height;
                    imgY[k] = cropRct.Y;

                    if (bitMaps[k] != null)
                        bitMaps[k].Dispose();
                    if (curBmpA[k] != null)
                        curBmpA[k].Dispose();
                }

                int symI = 0;
                int symWidth = 0;
                int symHeight = 0;
                int symY = 0;

                // Widths are scanned from widest to narrowest.
                var col = cropCount - 1;

                while (col >= 0)
                {
                    // Once the prefix is narrower than MinSize.Width, every remaining prefix is
                    // too, so scanning stops.
                    if (col + 1 < MinSize.Width)
                        break;

                    PointF massPoint = ReadText.GetPointCenterMass(symbolsA[col]);

                    for (int i = 0; i < loopBaseChar; i++)
                    {
                        var goOn = false;

                        // A base entry is considered only if its TypeSymbol matches one of the
                        // checked categories. With no category checked, nothing can match here.
                        if (TypeRusChecked && BaseSymbol[i].TypeSymbol == (int) Constants.SymbolTypes.Rus)
                            goOn = true;
                        if (TypeEnChecked && BaseSymbol[i].TypeSymbol == (int) Constants.SymbolTypes.En)
                            goOn = true;
                        if (TypeNumChecked && BaseSymbol[i].TypeSymbol == (int) Constants.SymbolTypes.Num)
                            goOn = true;
                        if (TypeOtherChecked && BaseSymbol[i].TypeSymbol == (int) Constants.SymbolTypes.Other)
                            goOn = true;

                        if (!goOn)
                            continue;

                        // Manhattan distance between the entry's stored center of mass and the
                        // prefix's center of mass, scaled by ReadText.MassRatio into a penalty.
                        var massP = Math.Abs(BaseSymbol[i].DiffRatio.X - massPoint.X) +
                                    Math.Abs(BaseSymbol[i].DiffRatio.Y - massPoint.Y);

                        var massPercent = (massP) * ReadText.MassRatio;

                        float ratio;
                        // The larger aspect ratio is divided by the smaller, so the factor is at
                        // least 1 whichever shape is wider.
                        if (BaseSymbol[i].Ratio > ratioA[col])
                            ratio = BaseSymbol[i].Ratio / ratioA[col];
                        else
                            ratio = ratioA[col] / BaseSymbol[i].Ratio;

                        // This reduces to (100 / ratio - massPercent) / 100, e.g. ratio 1.25 and
                        // penalty 3 give 0.77. Entries below the accuracy are skipped before the
                        // costlier pixel comparison.
                        float percintR = (100f - (100f - (100f / ratio)) - massPercent) / 100f;

                        if (percintR < ScrollIntellectAccuracy)
                            continue;

                        float percentR;
                        if (ratioA[col] > BaseSymbol[i].Ratio)
                            percentR = ratioA[col] / BaseSymbol[i].Ratio;
                        else
                            percentR = BaseSymbol[i].Ratio / ratioA[col];

                        var pBlack = allPixels[i].AllBlack;
                        var pWhite = allPixels[i].AllWhite;

                        var pixB = 0;
                        var pixW = 0;

                        var imgS = BaseSymbol[i].Image;

                        // All 256 positions are compared, so both strings must be at least 256
                        // characters long. pixB counts positions where both hold '0', and pixW
                        // counts positions where neither does.
                        for (int l = 0; l < 256; l++)
                        {
                            if (symbolsA[col][l] == '0')
                            {
                                if (imgS[l] == '0')
                                    pixB++;
                            }
                            else
                            {
                                if (imgS[l] != '0')
                                    pixW++;
                            }
                        }

                        // This equals pixB * 100 / pBlack. For example, 45 of 50 gives 90, and
                        // with pixW 190 of pWhite 200 the second term subtracts 5, giving 85.
                        var pcB = 100f - (100f - pixB * 100f / pBlack);

                        if (pWhite > 0)
                            pcB = pcB - (100f - (pixW * 100f / pWhite));

                        // Subtracts the aspect penalty and the mass penalty, e.g. 85 - (100 - 100
                        // / 1.25) - 3 = 62.
                        var pc = pcB - (100f - (100f / percentR)) - massPercent;

                        // The height check comes after the score comparison, so a too-short prefix
                        // is skipped only when it would otherwise have become the best.
                        if (pc > ratioSym1)
                        {
                            if (imgH[col] < MinSize.Height)
                                continue;

                            ratioSym1 = pc;
                            symSym1 = BaseSymbol[i].Symbol;
                            symI = i;
                            // symY is the vertical position relative to the original rectangle.
                            symWidth = col + 1;
                            symHeight = imgH[col];
                            symY = imgY[col] + ssY;
                        }
                    }

                    // An exact score of 100 ends the scan immediately and skips the refinement
                    // below.
                    if (ratioSym1 == 100)
                        break;

                    if (ratioSym1 < 100)
                    {
                        // As soon as the best score over the widths scanned reaches the accuracy,
                        // narrower widths are checked for the chosen entry only, and then the
                        // column scan ends.
                        if (ratioSym1 / 100 >= ScrollIntellectAccuracy)
                        {
                            // The narrower widths are scored against base entry symI alone. The
                            // loop stops at the first width that fails MinSize or the quick
                            // filter, and ties use >= so the narrower width wins.
                            for (var bP = col - 1; bP >= 0; bP--)
                            {
                                if (bP + 1 < MinSize.Width)
                                    break;

                                PointF massPoint2 = ReadText.GetPointCenterMass(symbolsA[bP]);

                                var massP = Math.Abs(BaseSymbol[symI].DiffRatio.X - massPoint2.X) +
                                            Math.Abs(BaseSymbol[symI].DiffRatio.Y - massPoint2.Y);

                                var massPercent = (massP) * ReadText.MassRatio;

                                float ratio;
                                if (BaseSymbol[symI].Ratio > ratioA[bP])
                                    ratio = BaseSymbol[symI].Ratio / ratioA[bP];
                                else
                                    ratio = ratioA[bP] / BaseSymbol[symI].Ratio;

                                float percintR = (100f - (100f - (100f / ratio)) - massPercent) / 100f;

                                if (percintR < ScrollIntellectAccuracy)
                                    break;

                                float percentR;
                                if (ratioA[bP] > BaseSymbol[symI].Ratio)
                                    percentR = ratioA[bP] / BaseSymbol[symI].Ratio;
                                else
                                    percentR = BaseSymbol[symI].Ratio / ratioA[bP];

                                var pBlack = allPixels[symI].AllBlack;
                                var pWhite = allPixels[symI].AllWhite;

                                var pixB = 0;
                                var pixW = 0;

                                var imgS = BaseSymbol[symI].Image;

                                for (int l = 0; l < 256; l++)
                                {
                                    if (symbolsA[bP][l] == '0')
                                    {
                                        if (imgS[l] == '0')
                                            pixB++;
                                    }
                                    else
                                    {
                                        if (imgS[l] != '0')
                                            pixW++;
                                    }
                                }

                                var pcB = 100f - (100f - pixB * 100f / pBlack);

                                if (pWhite > 0)
                                    pcB = pcB - (100f - (pixW * 100f / pWhite));

                                var pc = pcB - (100f - (100f / percentR)) - massPercent;

                                if (pc >= ratioSym1)
                                {
                                    if (imgH[bP] < MinSize.Height)
                                        continue;

                                    ratioSym1 = pc;
                                    symSym1 = BaseSymbol[symI].Symbol;
                                    symWidth = bP + 1;
                                    symHeight = imgH[bP];
                                    symY = imgY[bP] + ssY;
                                }
                            }

                            // cC is the array index of the finally chosen width.
                            var cC = symWidth - 1;

                            // Every base entry with the same character, whatever its type, may
                            // raise the stored score at the chosen width. The width, height and
                            // symI stay unchanged.
                            for (int q = 0; q < loopBaseChar; q++)
                            {
                                if (BaseSymbol[q].Symbol != symSym1)
                                    continue;

                                PointF massPoint3 = ReadText.GetPointCenterMass(symbolsA[cC]);

                                var massP = Math.Abs(BaseSymbol[q].DiffRatio.X - massPoint3.X) +
                                            Math.Abs(BaseSymbol[q].DiffRatio.Y - massPoint3.Y);

                                var massPercent = (massP) * ReadText.MassRatio;

                                float ratio;
                                if (BaseSymbol[q].Ratio > ratioA[cC])
                                    ratio = BaseSymbol[q].Ratio / ratioA[cC];
                                else
                                    ratio = ratioA[cC] / BaseSymbol[q].Ratio;

                                float percintR = (100f - (100f - (100f / ratio)) - massPercent) / 100f;

                                if (percintR < ScrollIntellectAccuracy)
                                    continue;

                                float percentR;
                                if (ratioA[cC] > BaseSymbol[q].Ratio)
                                    percentR = ratioA[cC] / BaseSymbol[q].Ratio;
                                else
                                    percentR = BaseSymbol[q].Ratio / ratioA[cC];

                                var pBlack = allPixels[q].AllBlack;
                                var pWhite = allPixels[q].AllWhite;

                                var pixB = 0;
                                var pixW = 0;

                                var imgS = BaseSymbol[q].Image;

                                for (int l = 0; l < 256; l++)
                                {
                                    if (symbolsA[cC][l] == '0')
                                    {
                                        if (imgS[l] == '0')
                                            pixB++;
                                    }
                                    else
                                    {
                                        if (imgS[l] != '0')
                                            pixW++;
                                    }
                                }

                                var pcB = 100f - (100f - pixB * 100f / pBlack);

                                if (pWhite > 0)
                                    pcB = pcB - (100f - (pixW * 100f / pWhite));

                                var pc = pcB - (100f - (100f / percentR)) - massPercent;

                                if (pc < ratioSym1)
                                    continue;

                                if (imgH[cC] < MinSize.Height)
                                    continue;

                                ratioSym1 = pc;
                            }

                            // Ends the column loop once a width has been settled.
                            break;
                        }
                    }

                    // No qualifying width at this column yet, so the next narrower prefix is
                    // tried.
                    col--;
                }

                // Fallback when no prefix qualified: the whole remaining strip is matched as one
                // character, emitted as the last symbol, and the outer loop ends.
                if (ratioSym1 / 100 < ScrollIntellectAccuracy)
                {
                    float ratioSym2 = -999f;
                    char symSym2 = ' ';

                    // A too-small remainder empties the output, including symbols already found on
                    // earlier passes.
                    if (curBmp.Width < MinSize.Width || curBmp.Height < MinSize.Height)
                    {
                        Output.Clear();
                        curBmp.Dispose();
                        return Output;
                    }

                    string symbol = ReadText.ImageToString(curBmp);
                    PointF massPoint = ReadText.GetPointCenterMass(symbol);

                    for (int i = 0; i < loopBaseChar; i++)
                    {
                        var goOn = false;

                        if (TypeRusChecked && BaseSymbol[i].TypeSymbol == (int) Constants.SymbolTypes.Rus)
                            goOn = true;
                        if (TypeEnChecked && BaseSymbol[i].TypeSymbol == (int) Constants.SymbolTypes.En)
                            goOn = true;
                        if (TypeNumChecked && BaseSymbol[i].TypeSymbol == (int) Constants.SymbolTypes.Num)
                            goOn = true;
                        if (TypeOtherChecked && BaseSymbol[i].TypeSymbol == (int) Constants.SymbolTypes.Other)
                            goOn = true;

                        if (!goOn)
                            continue;

                        float percentR;
                        // The aspect ratio comes from rectSS, the current strip's rectangle,
                        // rather than from an adjusted crop.
                        float ratio = (float) rectSS.Width / (float) rectSS.Height;
                        if (ratio > BaseSymbol[i].Ratio)
                            percentR = ratio / BaseSymbol[i].Ratio;
                        else
                            percentR = BaseSymbol[i].Ratio / ratio;

                        int pBlack = allPixels[i].AllBlack;
                        int pWhite = allPixels[i].AllWhite;

                        int pixB = 0;
                        int pixW = 0;
                        float percintP;

                        string imgS = BaseSymbol[i].Image;

                        for (int k = 0; k < 256; k++)
                        {
                            if (symbol[k] == '0')
                            {
                                if (imgS[k] == '0')
                                    pixB++;
                            }
                            else
                            {
                                if (imgS[k] != '0')
                                    pixW++;
                            }
                        }

                        var pcB = 100f - (100f - pixB * 100f / pBlack);

                        if (pWhite > 0)
                            pcB = pcB - (100f - pixW * 100f / pWhite);

                        var massP = Math.Abs(BaseSymbol[i].DiffRatio.X - massPoint.X) +
                                    Math.Abs(BaseSymbol[i].DiffRatio.Y - massPoint.Y);

                        var massPercent = (massP) * ReadText.MassRatio;

                        percintP = pcB - (100f - (100f / percentR)) - (massPercent);

                        // The comparison is strict, so the first entry reaching the top score
                        // keeps it.
                        if (percintP <= ratioSym2)
                            continue;

                        ratioSym2 = percintP;
                        symSym2 = BaseSymbol[i].Symbol;
                    }

                    Rectangle cropRect1 = new Rectangle(0, 0, curBmp.Width, curBmp.Height);

                    // The adjustment is used only for the size check. The emitted symbol keeps
                    // rectSS's width and height.
                    ReadText.NewSymbolSizeCalculate(ref cropRect1, curBmp);

                    Point location = new Point(SymbolPos[index].X + ssX, SymbolPos[index].Y + ssY);

                    if (cropRect1.Width < MinSize.Width || cropRect1.Height < MinSize.Height)
                    {
                        Output.Clear();
                        curBmp.Dispose();
                        return Output;
                    }

                    Output.Add(new Symbols()
                    {
                        Symbol = symSym2,
                        Percent = (ratioSym2 / 100),
                        Location = location,
                        Width = rectSS.Width,
                        Height = rectSS.Height,
                        TypeSymbol = 2
                    });

                    break;
                }

                {
                    // Normal path: emits the chosen character at the strip offset, using the
                    // adjusted Y and height of its prefix.
                    Point location = new Point(SymbolPos[index].X + ssX, SymbolPos[index].Y + symY);

                    Output.Add(new Symbols()
                    {
                        Symbol = symSym1,
                        Percent = (ratioSym1 / 100),
                        Location = location,
                        Width = symWidth,
                        Height = symHeight,
                        TypeSymbol = 2
                    });

                    // Stops when the chosen width consumed the whole strip.
                    if (curBmp.Width - symWidth < 1)
                        break;

                    // The remainder is everything to the right of the emitted character.
                    rectSS = new Rectangle(symWidth, 0, curBmp.Width - symWidth, curBmp.Height);

                    // The using block disposes the old bitmap only after the clone from it is
                    // complete.
                    using (Bitmap prevBmp = curBmp)
                        curBmp = prevBmp.Clone(rectSS, OutputTmp.PixelFormat);

                    Rectangle cropRect = new Rectangle(
                        0,
                        0,
                        curBmp.Width,
                        curBmp.Height
                    );

                    // The remainder is trimmed again to its first and last ink rows.
                    ReadText.NewSymbolSizeCalculate(ref cropRect, curBmp);

                    using (Bitmap prevBmp = curBmp)
                        curBmp = prevBmp.Clone(cropRect, OutputTmp.PixelFormat);

                    // A remainder below MinSize after adjustment discards all symbols found so
                    // far.
                    if (curBmp.Width < MinSize.Width || curBmp.Height < MinSize.Height)
                    {
                        Output.Clear();
                        curBmp.Dispose();
                        return Output;
                    }

                    // rectSS.Y is 0 at this point, so ssY grows by the adjusted top offset, e.g. 2
                    // moves later symbols 2 pixels down. ssX advances by the consumed width.
                    ssY = ssY + (cropRect.Y - rectSS.Y);
                    rectSS = cropRect;
                    ssX = ssX + symWidth;
                }
            }

            curBmp.Dispose();
            return Output;
        }


        /// <summary>
        /// Scores SymbolStr against every allowed base entry and returns the best character with
        /// its score as a percentage, together with the unchanged SymbolPosition. When no entry
        /// scores above 0, it returns '\0' with Ratio 0. The aspect ratio is taken from
        /// SymbolPosition rather than from the string.
        /// </summary>
        private static RecognizeSymbolSeparation RecognizeSeparation(string SymbolStr, Rectangle SymbolPosition,
            bool TypeRus, bool TypeEn, bool TypeNum, bool TypeOther, List<BaseSymbolStruct> BaseSymbol,
            bool checkBoxSkipSymbolsChecked, int TextBoxSkipText, List<AllPixel> allPixels)
        {
            float Ratio = 0;
            char Symbol = '\0';

            int loopBaseChar = BaseSymbol.Count;

            // The skip threshold arrives as a whole percentage, e.g. 70 becomes 0.7.
            float changeValue = Convert.ToSingle(TextBoxSkipText) / 100;

            PointF massPoint = ReadText.GetPointCenterMass(SymbolStr);

            for (int i = 0; i < loopBaseChar; i++)
            {
                var goOn = false;

                if (TypeRus && BaseSymbol[i].TypeSymbol == (int) Constants.SymbolTypes.Rus)
                    goOn = true;
                if (TypeEn && BaseSymbol[i].TypeSymbol == (int) Constants.SymbolTypes.En)
                    goOn = true;
                if (TypeNum && BaseSymbol[i].TypeSymbol == (int) Constants.SymbolTypes.Num)
                    goOn = true;
                if (TypeOther && BaseSymbol[i].TypeSymbol == (int) Constants.SymbolTypes.Other)
                    goOn = true;

                if (!goOn)
                    continue;

                // These are reset for each entry, so they only carry this entry's score into the
                // comparison with Ratio below.
                float Percent = -999;
                char Char = ' ';

                float percentRatioR;
                float ratio = (float) SymbolPosition.Width / (float) SymbolPosition.Height;
                if (ratio > BaseSymbol[i].Ratio)
                    percentRatioR = ratio / BaseSymbol[i].Ratio;
                else
                    percentRatioR = BaseSymbol[i].Ratio / ratio;

                float massPercent, percintR;

                var massPointDiff = Math.Abs(BaseSymbol[i].DiffRatio.X - massPoint.X) +
                                    Math.Abs(BaseSymbol[i].DiffRatio.Y - massPoint.Y);

                massPercent = (massPointDiff) * ReadText.MassRatio;

                // When enabled, entries whose aspect and mass estimate alone is below changeValue
                // are skipped before the pixel comparison.
                if (checkBoxSkipSymbolsChecked)
                {
                    float ratio2;
                    if (BaseSymbol[i].Ratio > ratio)
                        ratio2 = BaseSymbol[i].Ratio / ratio;
                    else
                        ratio2 = ratio / BaseSymbol[i].Ratio;

                    percintR = (100f - (100f - (100f / ratio2)) - massPercent) / 100f;

                    if (percintR < changeValue)
                        continue;
                }

                var pBlack = allPixels[i].AllBlack;
                var pWhite = allPixels[i].AllWhite;

                var pixB = 0;
                var pixW = 0;

                var imgS = BaseSymbol[i].Image;

                for (int k = 0; k < 256; k++)
                {
                    if (SymbolStr[k] == '0')
                    {
                        if (imgS[k] == '0')
                            pixB++;
                    }
                    else
                    {
                        if (imgS[k] != '0')
                            pixW++;
                    }
                }

                var pcB = 100f - (100f - pixB * 100f / pBlack);

                if (pWhite > 0)
                    pcB = pcB - (100f - (pixW * 100f / pWhite));

                // Same score as in SeparationImageV2: pixel agreement minus the aspect penalty and
                // the mass penalty.
                var percintP = pcB - (100f - (100f / percentRatioR)) - massPercent;

                if (percintP > Percent)
                {
                    Percent = percintP;
                    Char = BaseSymbol[i].Symbol;
                }

                // The comparison is strict, so a later entry with an equal score does not replace
                // an earlier one, and scores of 0 or below are never kept.
                if (Percent <= Ratio)
                    continue;

                Ratio = Percent;
                Symbol = Char;
            }

            return new RecognizeSymbolSeparation()
            {
                Ratio = Ratio,
                Symbol = Symbol,
                Rect = SymbolPosition
            };
        }

        /// <summary>
        /// Chooses the strategy by Version: false runs the fixed-step two-way cut, and true runs
        /// the left-to-right peeling. The peeling path ignores Increase,
        /// checkBoxSkipSymbolsChecked, TextBoxSkipText and IntellectThroughPixel.
        /// </summary>
        internal static List<Symbols> SeparateSymbols(int index, Bitmap OutputTmp, float ScrollIntellectAccuracy,
            List<BaseSymbolStruct> BaseSymbol, List<Rectangle> SymbolPos, bool TypeRusChecked, bool TypeEnChecked,
            bool TypeNumChecked, bool TypeOtherChecked, int Increase, bool Version,
            bool checkBoxSkipSymbolsChecked, int TextBoxSkipText, bool IntellectThroughPixel,
            List<AllPixel> allPixels, Size MinSize)
        {
            List<Symbols> res;

            if (!Version)
                res = SeparationImageV1(index, OutputTmp, ScrollIntellectAccuracy, BaseSymbol, SymbolPos,
                    TypeRusChecked, TypeEnChecked,
                    TypeNumChecked, TypeOtherChecked, Increase,
                    checkBoxSkipSymbolsChecked, TextBoxSkipText, IntellectThroughPixel,
                    allPixels, MinSize);
            else
                res = SeparationImageV2(index, OutputTmp, ScrollIntellectAccuracy, BaseSymbol, SymbolPos,
                    TypeRusChecked, TypeEnChecked,
                    TypeNumChecked, TypeOtherChecked, allPixels, MinSize);

            return res;
        }
    }
}
