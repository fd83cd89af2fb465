/*
 * Checks FindImage's searches on bitmaps built by the Pictures helpers, which draw copies of a
 * template at given points in a larger picture. Results are lists of Hashtables read through
 * Location, Accuracy, FirstPixel and Color, or null for bad input. Each test starts from a good
 * search and changes one argument or pixel at a time.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Xunit;
using static psClick.Tests.Pictures;

namespace psClick.Tests
{
    public class FindImageTests
    {
        const PixelFormat Rgb24 = PixelFormat.Format24bppRgb;
        const PixelFormat Argb32 = PixelFormat.Format32bppArgb;

        /// <summary>
        /// Keeps the results' order, so comparing with an array also checks that hits come back in
        /// reading order.
        /// </summary>
        static Point[] Locations(List<Hashtable> results) => results.Select(r => (Point)r["Location"]).ToArray();

        [Fact]
        public void SearchBitmapFindsTheTemplateWhereItWasDrawn()
        {
            var results = FindImage.SearchBitmap(Template(Rgb24), WithTemplates(Rgb24, 60, 40, new Point(30, 10)), 0, 100, 5, null, false, false);

            var result = Assert.Single(results);
            Assert.Equal(new Point(30, 10), result["Location"]);
            Assert.Equal(100, result["Accuracy"]);
        }

        [Fact]
        public void SearchBitmapToleranceAndAccuracyLetASpoiledCopyMatch()
        {
            var big = WithTemplates(Rgb24, 40, 30, new Point(12, 9));
            // The copy starts at (12,9), so the two pixels changed here are the template's (1,0)
            // and (4,3); the second is turned white.
            big.SetPixel(13, 9, Color.FromArgb(0, 20, 230));
            big.SetPixel(16, 12, Color.White);

            // Exact colours, or tolerance 0.1 at full accuracy, both reject the spoiled copy. It
            // needs tolerance 0.1 together with accuracy 95, and the result then reports 95.
            Assert.Empty(FindImage.SearchBitmap(Template(Rgb24), (Bitmap)big.Clone(), 0, 100, 1, null, false, false));
            Assert.Empty(FindImage.SearchBitmap(Template(Rgb24), (Bitmap)big.Clone(), 0.1, 100, 1, null, false, false));
            var result = Assert.Single(FindImage.SearchBitmap(Template(Rgb24), big, 0.1, 95, 1, null, false, false));
            Assert.Equal(new Point(12, 9), result["Location"]);
            Assert.Equal(95, result["Accuracy"]);
        }

        [Fact]
        public void SearchBitmapIgnoresTheBackgroundColourOfTheTemplate()
        {
            var template = Template(Rgb24);
            // Only this template gets magenta at (0,0) and (4,3), not the copy drawn in the
            // picture. An exact search therefore fails until magenta is passed as the background
            // colour, and the skipped pixels leave accuracy at 100.
            template.SetPixel(0, 0, Color.Magenta);
            template.SetPixel(4, 3, Color.Magenta);

            Assert.Empty(FindImage.SearchBitmap(template, WithTemplates(Rgb24, 40, 30, new Point(7, 3)), 0, 100, 1, null, false, false));
            var result = Assert.Single(FindImage.SearchBitmap(template, WithTemplates(Rgb24, 40, 30, new Point(7, 3)), 0, 100, 1, Color.Magenta, false, false));
            Assert.Equal(new Point(7, 3), result["Location"]);
            Assert.Equal(100, result["Accuracy"]);
        }

        [Fact]
        public void SearchBitmapDropsOverlappingHitsUnlessDuplicatesAreAsked()
        {
            // Black covers x 5 to 10 and y 2 to 5, so a 4 by 4 black template fits at (5,2), (6,2)
            // and (7,2). These hits overlap, and all three come back only when the seventh
            // argument is true.
            var big = new Bitmap(20, 10, Rgb24);
            using (var g = Graphics.FromImage(big))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Black, 5, 2, 6, 4);
            }
            var template = Filled(4, 4, Color.Black, Rgb24);

            Assert.Single(FindImage.SearchBitmap(template, (Bitmap)big.Clone(), 0, 100, 0, null, false, false));
            Assert.Equal(3, FindImage.SearchBitmap(template, big, 0, 100, 0, null, true, false).Count);
        }

        [Fact]
        public void SearchBitmapWithOutScreenFindsATemplateCutByTheTopLeftEdge()
        {
            // At (-1,-1) the copy loses its top row and left column, hence accuracy 60. The hit
            // keeps its true Location, while FirstPixel gives (0,0), where the visible part
            // begins.
            var big = WithTemplates(Rgb24, 30, 20, new Point(-1, -1));

            var results = FindImage.SearchBitmap(Template(Rgb24), big, 0, 60, 1, null, false, true);

            var result = Assert.Single(results);
            Assert.Equal(new Point(-1, -1), result["Location"]);
            Assert.Equal(new Point(0, 0), result["FirstPixel"]);
            // The caller's picture is left as it was.
            Assert.Equal(Color.White.ToArgb(), big.GetPixel(29, 19).ToArgb());
        }

        [Fact]
        public void SearchBitmapGoesOnPastARowWhoseLastPositionMatched()
        {
            // The first copy sits at x 55 at the right edge of the 60-pixel-wide picture, and the
            // search must still go on to row 25.
            var results = FindImage.SearchBitmap(Template(Rgb24), WithTemplates(Rgb24, 60, 40, new Point(55, 7), new Point(10, 25)), 0, 100, 5, null, false, false);

            Assert.Equal(new[] { new Point(55, 7), new Point(10, 25) }, Locations(results));
        }

        [Fact]
        public void SearchBitmapWithOutScreenReadsOnlyInsideThePicture()
        {
            // Half of the accuracy lets the tall template hang 50 rows off the bottom edge, which
            // the padding below the picture must hold.
            var big = new Bitmap(1000, 1000, Rgb24);
            using (var g = Graphics.FromImage(big))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Red, 500, 900, 1, 100);
            }
            var template = new Bitmap(1, 100, Rgb24);
            using (var g = Graphics.FromImage(template))
                g.Clear(Color.Red);

            // The red line runs down x 500 from y 900 to 999. At y 850 the template's lower 50
            // rows lie on it (50%), and at 950 its upper 50 do while 50 hang below the picture.
            // Every y from 850 to 950 passes, but 851 to 949 overlap the hit at 850 and are
            // dropped.
            var results = FindImage.SearchBitmap(template, big, 0, 50, 5, null, false, true);

            Assert.Equal(new[] { new Point(500, 850), new Point(500, 950) }, Locations(results));
        }

        [Fact]
        public void FindBitmapMultiThreadingFindsEveryCopyWithEitherVersion()
        {
            var places = new[] { new Point(5, 7), new Point(50, 25) };

            // The two calls differ in pixel format and in the last argument, with version 1 used
            // for 24-bit pictures and 2 for 32-bit ones.
            Assert.Equal(places, Locations(FindImage.FindBitmapMultiThreading(Template(Rgb24), WithTemplates(Rgb24, 60, 40, places), 0, 100, 0, 0, -1, 2, false, false, 1)));
            Assert.Equal(places, Locations(FindImage.FindBitmapMultiThreading(Template(Argb32), WithTemplates(Argb32, 60, 40, places), 0, 100, 0, 0, -1, 2, false, false, 2)));
        }

        [Fact]
        public void FindBitmapMultiThreadingAnswersNullForBadInput()
        {
            var big24 = WithTemplates(Rgb24, 60, 40);
            var big32 = WithTemplates(Argb32, 60, 40);

            // Null is expected for a format mismatch on either version, a template 70 wide in a
            // picture 60 wide, accuracy 0, and 256 as the fifth argument, the deviation in
            // FindBitmap's tests.
            Assert.Null(FindImage.FindBitmapMultiThreading(Template(Argb32), big24, 0, 100, 0, 0, -1, 2, false, false, 1));
            Assert.Null(FindImage.FindBitmapMultiThreading(Template(Rgb24), big32, 0, 100, 0, 0, -1, 2, false, false, 2));
            Assert.Null(FindImage.FindBitmapMultiThreading(Template(Rgb24, 70, 4), big24, 0, 100, 0, 0, -1, 2, false, false, 1));
            Assert.Null(FindImage.FindBitmapMultiThreading(Template(Rgb24), big24, 0, 0, 0, 0, -1, 2, false, false, 1));
            Assert.Null(FindImage.FindBitmapMultiThreading(Template(Rgb24), big24, 0, 100, 256, 0, -1, 2, false, false, 1));
        }

        [Fact]
        public void FindBitmapMultiThreadingStopsAtTheCountWithSeveralThreads()
        {
            var places = new[] { new Point(5, 7), new Point(50, 25) };

            // With 1 as the third argument only one of the two copies comes back, even with two
            // threads.
            Assert.Single(FindImage.FindBitmapMultiThreading(Template(Rgb24), WithTemplates(Rgb24, 60, 40, places), 1, 100, 0, 0, -1, 2, false, false, 1));
            Assert.Single(FindImage.FindBitmapMultiThreading(Template(Argb32), WithTemplates(Argb32, 60, 40, places), 1, 100, 0, 0, -1, 2, false, false, 2));
        }

        [Fact]
        public void FindBitmapMultiThreadingPassesTheBackgroundColourToSearchBitmap()
        {
            var template = Template(Rgb24);
            template.SetPixel(2, 2, Color.White);
            // With the copy at (5,7), picture pixel (7,9) is the template's (2,2), now white, and
            // picture (5,7) is its (0,0).
            var big = WithTemplates(Rgb24, 60, 40, new Point(5, 7));

            // -1 is no background: the template's white pixel is compared like any colour.
            big.SetPixel(7, 9, Color.Black);
            Assert.Empty(FindImage.FindBitmapMultiThreading(template, (Bitmap)big.Clone(), 0, 100, 0, 0, -1, 1, false, false, 1));
            // 0x0000FF is red in FindBitmap's order (red in the low byte): a spoiled red pixel is
            // skipped.
            big.SetPixel(7, 9, Color.White);
            big.SetPixel(5, 7, Color.Black);
            Assert.Equal(new Point(5, 7), Assert.Single(FindImage.FindBitmapMultiThreading(template, big, 0, 100, 0, 0, 0x0000FF, 2, false, false, 1))["Location"]);
        }

        [Fact]
        public void FindBitmapReportsATemplateCutByTheLeftEdgeWhereItIs()
        {
            // The copy loses a row and a column, hence accuracy 60, and it must still be reported
            // at its true place.
            Assert.Equal(new Point(-1, -1), Assert.Single(FindImage.FindBitmap(Template(Argb32), WithTemplates(Argb32, 30, 20, new Point(-1, -1)), 0, 60, 0, 0, -1))["Location"]);

            var big = WithTemplates(Argb32, 30, 20, new Point(-1, 7));
            // Whitening x 0 to 3 of row 7 also spoils the copy's visible top row, and it must
            // still be found at (-1,7).
            for (int x = 0; x < 4; x++)
                big.SetPixel(x, 7, Color.White);
            Assert.Equal(new Point(-1, 7), Assert.Single(FindImage.FindBitmap(Template(Argb32), big, 0, 60, 0, 0, -1))["Location"]);
        }

        [Fact]
        public void FindBitmapFindsEveryCopyInReadingOrder()
        {
            var results = FindImage.FindBitmap(Template(Argb32), WithTemplates(Argb32, 60, 40, new Point(40, 3), new Point(8, 20)), 0, 100, 0, 0, -1);

            Assert.Equal(new[] { new Point(40, 3), new Point(8, 20) }, Locations(results));
            Assert.All(results, r => Assert.Equal(100, r["Accuracy"]));
        }

        [Fact]
        public void FindBitmapStopsAtTheCount()
        {
            var big = WithTemplates(Argb32, 60, 40, new Point(40, 3), new Point(8, 20), new Point(30, 30));

            Assert.Single(FindImage.FindBitmap(Template(Argb32), big, 1, 100, 0, 0, -1));
            Assert.Equal(2, FindImage.FindBitmap(Template(Argb32), big, 2, 100, 0, 0, -1).Count);
        }

        [Fact]
        public void FindBitmapDeviationAttemptsAndBackgroundColour()
        {
            var big = WithTemplates(Argb32, 40, 30, new Point(12, 9));
            // This changes the copy's first pixel. Deviation 0 finds nothing, while 30 lets it
            // pass, with or without 3 as the sixth argument.
            big.SetPixel(12, 9, Color.FromArgb(230, 20, 0));
            var template = Template(Argb32);

            Assert.Empty(FindImage.FindBitmap(template, big, 0, 100, 0, 0, -1));
            Assert.Equal(new Point(12, 9), Assert.Single(FindImage.FindBitmap(template, big, 0, 100, 30, 0, -1))["Location"]);
            Assert.Equal(new Point(12, 9), Assert.Single(FindImage.FindBitmap(template, big, 0, 100, 30, 3, -1))["Location"]);
            // The spoiled pixel is red in the template: red as the background colour (0x0000FF,
            // red in the low byte) is skipped, and the rest matches exactly.
            var result = Assert.Single(FindImage.FindBitmap(template, big, 0, 100, 0, 0, 0x0000FF));
            Assert.Equal(new Point(12, 9), result["Location"]);
            Assert.Equal(100, result["Accuracy"]);
        }

        [Fact]
        public void FindBitmapAnswersNullForBadInput()
        {
            var big = WithTemplates(Argb32, 60, 40);

            // Null is expected for a 24-bit template in a 32-bit picture or the reverse, a
            // template 41 tall in a picture 40 tall, accuracy 101 and deviation -1.
            Assert.Null(FindImage.FindBitmap(Template(Rgb24), big, 0, 100, 0, 0, -1));
            Assert.Null(FindImage.FindBitmap(Template(Argb32), WithTemplates(Rgb24, 60, 40), 0, 100, 0, 0, -1));
            Assert.Null(FindImage.FindBitmap(Template(Argb32, 5, 41), big, 0, 100, 0, 0, -1));
            Assert.Null(FindImage.FindBitmap(Template(Argb32), big, 0, 101, 0, 0, -1));
            Assert.Null(FindImage.FindBitmap(Template(Argb32), big, 0, 100, -1, 0, -1));
        }

        [Fact]
        public void AddStartPosShiftsLocationOrFirstPixel()
        {
            var results = FindImage.FindBitmap(Template(Argb32), WithTemplates(Argb32, 30, 20, new Point(4, 6)), 0, 100, 0, 0, -1);

            // With 0 as the third argument the offset goes to Location only: (4,6) + (100,200) =
            // (104,206). With 1 it goes to FirstPixel only: (4,6) + (10,20) = (14,26). The list is
            // changed in place through ref.
            FindImage.AddStartPos(ref results, new Point(100, 200), 0);
            Assert.Equal(new Point(104, 206), results[0]["Location"]);
            Assert.Equal(new Point(4, 6), results[0]["FirstPixel"]);
            FindImage.AddStartPos(ref results, new Point(10, 20), 1);
            Assert.Equal(new Point(104, 206), results[0]["Location"]);
            Assert.Equal(new Point(14, 26), results[0]["FirstPixel"]);
        }

        [Fact]
        public void FindColorGivesPixelsOfTheColourUpToTheCount()
        {
            var big = WithTemplates(Argb32, 20, 20, new Point(3, 3));
            // The copy gives seven pure blue pixels, the first at (4,3). The near-blue (10,0,250)
            // at (0,10) differs from (0,0,255) by 10 in red and 5 in blue.
            big.SetPixel(0, 10, Color.FromArgb(10, 0, 250));

            var all = FindImage.FindColor(Color.Blue, big, 0, 0, 0, 0);
            // Arguments 10 and 5 let that near-blue pixel count as the eighth and last hit, while
            // a count of 2 keeps only (4,3) and (7,3).
            var near = FindImage.FindColor(Color.Blue, big, 0, 10, 0, 5);
            var two = FindImage.FindColor(Color.Blue, big, 2, 0, 0, 0);

            Assert.Equal(7, all.Count);
            Assert.Equal(new Point(4, 3), all[0]["Location"]);
            Assert.Equal(Color.FromArgb(0, 0, 255), all[0]["Color"]);
            Assert.Equal(8, near.Count);
            Assert.Equal(Color.FromArgb(10, 0, 250), near[7]["Color"]);
            Assert.Equal(new[] { new Point(4, 3), new Point(7, 3) }, Locations(two));
            Assert.Null(FindImage.FindColor(Color.Blue, WithTemplates(Rgb24, 20, 20), 0, 0, 0, 0));
            Assert.Null(FindImage.FindColor(Color.Blue, big, 0, 0, 256, 0));
        }
    }
}
