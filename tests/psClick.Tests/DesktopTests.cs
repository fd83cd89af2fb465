/*
 * Shows a form of a known colour on the X display and captures the desktop with
 * Imaging.GetImageDesktop. It then checks that the capture has the primary screen's size and
 * 32-bit ARGB format, and that a point 20,20 inside the form reads as that colour, fully opaque.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Xunit;

namespace psClick.Tests
{
    /// <summary>
    /// Runs on the X display (Xvfb) with a real form of a known colour.
    /// </summary>
    [Collection("Screen")]
    public class DesktopTests
    {
        [Fact]
        public void GetImageDesktopShowsAFormOnTheScreen()
        {
            using (var form = ScreenForms.Show(Color.FromArgb(40, 160, 90), new Rectangle(30, 40, 120, 80)))
            {
                var desktop = Imaging.GetImageDesktop();

                Assert.Equal(Screen.PrimaryScreen.Bounds.Size, desktop.Size);
                Assert.Equal(PixelFormat.Format32bppArgb, desktop.PixelFormat);
                var inside = form.PointToScreen(new Point(20, 20));
                Assert.Equal(Color.FromArgb(255, 40, 160, 90), desktop.GetPixel(inside.X, inside.Y));
            }
        }
    }
}
