using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace psClick.Tests
{
    /// <summary>
    /// Shows plain forms of one colour at a place on the X display and waits until they are drawn.
    /// </summary>
    static class ScreenForms
    {
        public static Form Show(Color color, Rectangle bounds)
        {
            var form = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Bounds = bounds,
                BackColor = color,
                ShowInTaskbar = false
            };
            form.Show();
            Settle();
            return form;
        }

        public static void Settle()
        {
            for (int i = 0; i < 20; i++)
            {
                Application.DoEvents();
                Thread.Sleep(25);
            }
        }
    }
}
