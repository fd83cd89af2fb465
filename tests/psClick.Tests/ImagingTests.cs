using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Xunit;
using static psClick.Tests.Pictures;

namespace psClick.Tests
{
    public class ImagingTests
    {
        [Theory]
        [InlineData(PixelFormat.Format32bppArgb)]
        [InlineData(PixelFormat.Format24bppRgb)]
        public void MergeImagesAveragesEachChannel(PixelFormat format)
        {
            var merged = Imaging.MergeImages(new[] { Filled(4, 3, Color.FromArgb(100, 50, 10), format), Filled(4, 3, Color.FromArgb(201, 151, 31), format) }, format);

            Assert.Equal(new Size(4, 3), merged.Size);
            Assert.Equal(format, merged.PixelFormat);
            Assert.Equal(Color.FromArgb(255, 150, 100, 20), merged.GetPixel(3, 2));
            Assert.Null(Imaging.MergeImages(new[] { Filled(4, 3, Color.Red), Filled(3, 4, Color.Red) }, PixelFormat.Format32bppArgb));
        }

        [Theory]
        [InlineData(PixelFormat.Format32bppArgb)]
        [InlineData(PixelFormat.Format24bppRgb)]
        public void FindDynamicAreasGivesTheWindowsThatChanged(PixelFormat format)
        {
            var before = WithTemplates(format, 40, 30);
            var after = WithTemplates(format, 40, 30, new Point(20, 10), new Point(2, 22));

            Assert.Equal(new[] { new Rectangle(20, 10, 5, 4), new Rectangle(2, 22, 5, 4) }, Imaging.FindDynamicAreas(before, after, new Size(5, 4), 0, 50, 0));
            Assert.Equal(new[] { new Rectangle(20, 10, 5, 4) }, Imaging.FindDynamicAreas(before, after, new Size(5, 4), 1, 50, 0));
            Assert.Empty(Imaging.FindDynamicAreas(before, (Bitmap)before.Clone(), new Size(5, 4), 0, 50, 0));
        }

        [Fact]
        public void FindDynamicAreasAnswersNullForBadInput()
        {
            var picture = Filled(10, 10, Color.White);

            Assert.Null(Imaging.FindDynamicAreas(null, picture, new Size(2, 2), 0, 50, 0));
            Assert.Null(Imaging.FindDynamicAreas(picture, Filled(10, 9, Color.White), new Size(2, 2), 0, 50, 0));
            Assert.Null(Imaging.FindDynamicAreas(picture, picture, new Size(0, 2), 0, 50, 0));
            Assert.Null(Imaging.FindDynamicAreas(picture, picture, new Size(11, 2), 0, 50, 0));
        }

        [Fact]
        public void ImageOverlayBlendsByAlphaAndSkipsTheIgnoredColour()
        {
            var picture = Filled(10, 8, Color.White);
            var overlay = Filled(4, 2, Color.Black);
            overlay.SetPixel(1, 0, Color.Red);

            Imaging.ImageOverlay(picture, overlay, new Point(2, 3), 0.5f, true, Color.Red);

            Assert.Equal(Color.FromArgb(127, 127, 127), Color.FromArgb(picture.GetPixel(2, 3).ToArgb()));
            Assert.Equal(Color.FromArgb(127, 127, 127), Color.FromArgb(picture.GetPixel(5, 4).ToArgb()));
            Assert.Equal(Color.White.ToArgb(), picture.GetPixel(3, 3).ToArgb());
            Assert.Equal(Color.White.ToArgb(), picture.GetPixel(6, 3).ToArgb());
            Assert.Equal(Color.White.ToArgb(), picture.GetPixel(2, 5).ToArgb());
        }

        [Fact]
        public void ImageOverlayLeavesThePictureForBadInput()
        {
            var picture = Filled(10, 8, Color.White);

            Imaging.ImageOverlay(picture, new Bitmap(4, 2, PixelFormat.Format24bppRgb), new Point(2, 3), 0f);
            Imaging.ImageOverlay(picture, Filled(4, 2, Color.Black), new Point(10, 3), 0f);

            Assert.Equal(Color.White.ToArgb(), picture.GetPixel(2, 3).ToArgb());
            Assert.Equal(Color.White.ToArgb(), picture.GetPixel(9, 3).ToArgb());
        }

        [Fact]
        public void ImageOverlayClippedAtTheRightEdgeKeepsTheOverlayRows()
        {
            var picture = Filled(10, 8, Color.White);
            var overlay = new Bitmap(4, 2, PixelFormat.Format32bppArgb);
            for (int y = 0; y < 2; y++)
                for (int x = 0; x < 4; x++)
                    overlay.SetPixel(x, y, Color.FromArgb(10 + x, 20 * y, 0));

            Imaging.ImageOverlay(picture, overlay, new Point(8, 0), 0f);

            Assert.Equal(Color.FromArgb(10, 0, 0).ToArgb(), picture.GetPixel(8, 0).ToArgb());
            Assert.Equal(Color.FromArgb(11, 0, 0).ToArgb(), picture.GetPixel(9, 0).ToArgb());
            Assert.Equal(Color.FromArgb(10, 20, 0).ToArgb(), picture.GetPixel(8, 1).ToArgb());
            Assert.Equal(Color.FromArgb(11, 20, 0).ToArgb(), picture.GetPixel(9, 1).ToArgb());
        }

        static Bitmap Heaps(PixelFormat format = PixelFormat.Format32bppArgb)
        {
            var picture = Filled(40, 20, Color.White, format);
            using (var g = Graphics.FromImage(picture))
            {
                g.FillRectangle(Brushes.Red, 5, 5, 2, 2);
                g.FillRectangle(Brushes.Blue, 7, 5, 1, 2);
                g.FillRectangle(Brushes.Red, 30, 10, 1, 1);
            }
            return picture;
        }

        [Theory]
        [InlineData(PixelFormat.Format32bppArgb)]
        [InlineData(PixelFormat.Format24bppRgb)]
        public void FindHeapColorFindsGroupsWithTheirColourCounts(PixelFormat format)
        {
            var colours = new List<Color> { Color.Red, Color.Blue };

            var results = Imaging.FindHeapColor(Heaps(format), colours, new List<int> { 1, 1 }, 0, 2, new Size(10, 10), new Size(10, 10), 0, 0, 0);

            var heap = Assert.Single(results);
            Assert.Equal(new Point(5, 5), heap["FirstPixel"]);
            Assert.Equal(new Point(6, 5), heap["LocationAverage"]);
            var found = (OrderedDictionary)heap["FoundColors"];
            Assert.Equal(4, found["FF0000"]);
            Assert.Equal(2, found["0000FF"]);
        }

        [Fact]
        public void FindHeapColorRulesMinColorPixelLimitsAndCount()
        {
            var colours = new List<Color> { Color.Red, Color.Blue };
            var minimums = new List<int> { 1, 1 };
            var size = new Size(10, 10);

            Assert.Equal(2, Imaging.FindHeapColor(Heaps(), colours, minimums, 0, 1, size, size, 0, 0, 0).Count);
            Assert.Single(Imaging.FindHeapColor(Heaps(), colours, minimums, 0, 1, size, size, 0, 0, 1));
            Assert.Single(Imaging.FindHeapColor(Heaps(), colours, minimums, 0, 1, size, size, 2, 0, 0));
            Assert.Single(Imaging.FindHeapColor(Heaps(), colours, minimums, 0, 1, size, size, 0, 1, 0));

            // MinPixel counts the pixels of all the group's colours, not only of the first ones.
            var picture = Filled(40, 20, Color.White);
            using (var g = Graphics.FromImage(picture))
            {
                g.FillRectangle(Brushes.Red, 5, 5, 3, 1);
                g.FillRectangle(Brushes.Blue, 8, 5, 2, 1);
                g.FillRectangle(Brushes.Red, 25, 5, 1, 1);
                g.FillRectangle(Brushes.Blue, 26, 5, 4, 1);
            }
            var heaps = Imaging.FindHeapColor(picture, colours, new List<int> { 4, 1 }, 0, 1, size, size, 4, 0, 0);
            Assert.Equal(new object[] { new Point(5, 5), new Point(25, 5) }, heaps.Select(h => h["FirstPixel"]));
            Assert.Null(Imaging.FindHeapColor(Heaps(), colours, new List<int> { 1 }, 0, 1, size, size, 0, 0, 0));
            Assert.Null(Imaging.FindHeapColor(Heaps(), colours, minimums, 0, 3, size, size, 0, 0, 0));
            Assert.Null(Imaging.FindHeapColor(Heaps(), colours, minimums, 0, 1, new Size(41, 1), size, 0, 0, 0));
        }
    }
}
