/*
 * Tests the Imaging and Windows helpers on real forms: each test shows a form of known colour and
 * bounds, calls a helper on its handle, and checks pixels, child handles, rectangles or stacking
 * order. The Screen collection keeps these tests from running in parallel with others sharing the
 * display. Place ranks windows in the top-level list, and the topmost test polls it until the
 * order changes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace psClick.Tests
{
    /// <summary>
    /// The Windows calls through the stand-in for user32 and gdi32 (stubs/user32), on real forms of
    /// the X display (Xvfb).
    /// </summary>
    [Collection("Screen")]
    public class WindowsTests
    {
        static readonly Color Colour = Color.FromArgb(200, 30, 60);

        [Fact]
        public void GetColorGivesTheColourOfTheWindow()
        {
            // Point (100, 60) lies inside the 120×90 form whether read as window coordinates or as
            // screen coordinates (40..160, 50..140).
            using (var form = ScreenForms.Show(Colour, new Rectangle(40, 50, 120, 90)))
                Assert.Equal(Colour.ToArgb(), Imaging.GetColor(100, 60, form.Handle).ToArgb());
        }

        [Fact]
        public void GetImageGivesAnOpaquePictureOfTheWindow()
        {
            using (var form = ScreenForms.Show(Colour, new Rectangle(40, 50, 120, 90)))
            {
                var picture = Imaging.GetImage(form.Handle);
                var rgb = Imaging.GetImage(form.Handle, PixelFormat.Format24bppRgb);

                Assert.Equal(new Size(120, 90), picture.Size);
                // (119, 89) is the last pixel, so the capture covers the whole window, and the
                // full ARGB match shows its alpha is opaque.
                Assert.Equal(Colour.ToArgb(), picture.GetPixel(119, 89).ToArgb());
                Assert.Equal(new Size(120, 90), rgb.Size);
                Assert.Equal(PixelFormat.Format24bppRgb, rgb.PixelFormat);
                Assert.Equal(Colour.ToArgb(), rgb.GetPixel(0, 0).ToArgb());
            }
        }

        [Fact]
        public void GetChildWindowsGivesTheChildControls()
        {
            using (var form = ScreenForms.Show(Colour, new Rectangle(40, 50, 120, 90)))
            {
                var button = new Button { Bounds = new Rectangle(5, 5, 40, 20) };
                var label = new Label { Bounds = new Rectangle(50, 40, 40, 20) };
                form.Controls.Add(button);
                form.Controls.Add(label);
                ScreenForms.Settle();

                var children = Windows.GetChildWindows(form.Handle).Cast<User32.ChildWindow>().Select(c => c.Handle).ToList();

                Assert.Contains(button.Handle, children);
                Assert.Contains(label.Handle, children);
                // Only descendants are listed, never the parent handle itself.
                Assert.DoesNotContain(form.Handle, children);
            }
        }

        [Fact]
        public void GetWindowInformationGivesTheRectangleOnTheScreen()
        {
            using (var form = ScreenForms.Show(Colour, new Rectangle(40, 50, 120, 90)))
            {
                var info = Windows.GetWindowInformation(form.Handle);

                // Right and bottom are left plus width and top plus height: 40 + 120 = 160 and 50
                // + 90 = 140.
                Assert.Equal(new[] { 40, 50, 160, 140 }, new[] { info.rcWindow.Left, info.rcWindow.Top, info.rcWindow.Right, info.rcWindow.Bottom });
                // The client rectangle equals the window rectangle, so the form has no frame.
                Assert.Equal(new[] { 40, 50, 160, 140 }, new[] { info.rcClient.Left, info.rcClient.Top, info.rcClient.Right, info.rcClient.Bottom });
                // cbSize must equal the marshalled size of the struct.
                Assert.Equal(Marshal.SizeOf(typeof(User32.WINDOWINFO)), info.cbSize);
            }
        }

        /// <summary>
        /// The place of the window in the top-level windows, topmost first.
        /// </summary>
        static int Place(IntPtr handle)
        {
            var topLevel = Windows.GetChildWindows(IntPtr.Zero).Cast<User32.ChildWindow>().ToList();
            // Also matches a top-level window that contains the handle as a child; FindIndex gives
            // -1 when neither is found.
            return topLevel.FindIndex(w => w.Handle == handle || Windows.GetChildWindows(w.Handle).Cast<User32.ChildWindow>().Any(c => c.Handle == handle));
        }

        [Fact]
        public void SetWindowTopMostNoActivatePutsAWindowOnTop()
        {
            using (var under = ScreenForms.Show(Colour, new Rectangle(40, 50, 120, 90)))
            using (var over = ScreenForms.Show(Color.Blue, new Rectangle(60, 60, 120, 90)))
            {
                // The form shown second starts above the first.
                Assert.True(Place(over.Handle) < Place(under.Handle));

                Windows.SetWindowTopMostNoActivate(under.Handle);

                // The new order is polled every 100 ms for up to 20 seconds, since it may not show
                // at once.
                var clock = Stopwatch.StartNew();
                while (Place(over.Handle) < Place(under.Handle) && clock.Elapsed < TimeSpan.FromSeconds(20))
                    Thread.Sleep(100);
                Assert.True(Place(under.Handle) < Place(over.Handle));
                ScreenForms.Settle();
                // Screen point (100, 100) lies inside both forms, so its colour shows which one is
                // on top.
                Assert.Equal(Colour.ToArgb(), Imaging.GetColor(100, 100, IntPtr.Zero).ToArgb());
            }
        }
    }
}
