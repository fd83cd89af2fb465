/*
 * Declares the user32.dll and gdi32.dll calls that the library makes, along with the RECT and
 * WINDOWINFO structs those calls marshal. It also defines two small classes that pair a window
 * handle with its class name or its title. Sequential layout makes the struct fields map in order
 * onto the native structures, so their order must not change.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace psClick
{
    /// <summary>
    /// Declarations of the user32.dll calls that the library makes.
    /// </summary>
    public class User32
    {
        /// <summary>
        /// A device context from GetDC must be handed back to ReleaseDC with the same window
        /// handle. Passing IntPtr.Zero asks for the context of the whole screen.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("user32.dll")]
        public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);

        /// <summary>
        /// lParam carries the ArrayList as an IUnknown pointer, so each call of the
        /// Windows.EnumWindowProc callback gets the list to collect into.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern bool EnumChildWindows(IntPtr hWndParent, Windows.EnumWindowProc lpEnumFunc,
            [MarshalAs(UnmanagedType.IUnknown)] ref ArrayList lParam);

        /// <summary>
        /// Copies at most nMaxCount - 1 characters plus a terminator into the builder and returns
        /// the number copied, or 0 on failure. The builder's capacity must be at least nMaxCount.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// Searches the children of hwndParent that come after hwndChildAfter. A null class or
        /// title matches any, and IntPtr.Zero comes back when nothing matches.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        /// <summary>
        /// cbSize must be set to Marshal.SizeOf(typeof(WINDOWINFO)) before the call.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetWindowInfo(IntPtr hwnd, ref WINDOWINFO pwi);

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWINFO
        {
            public int cbSize;
            public RECT rcWindow;
            public RECT rcClient;
            public uint dwStyle;
            public uint dwExStyle;
            public uint dwWindowStatus;
            public uint cxWindowBorders;
            public uint cyWindowBorders;
            public ushort atomWindowType;
            public ushort wCreatorVersion;
        }

        /// <summary>
        /// A child window found by Windows.GetChildWindows: its handle and class name.
        /// </summary>
        public class ChildWindow
        {
            public IntPtr Handle;
            public string ClassName;

            public ChildWindow(IntPtr handle, string className)
            {
                Handle = handle;
                ClassName = className;
            }
        }

        /// <summary>
        /// A window found by title: its handle and title.
        /// </summary>
        public class Window
        {
            public IntPtr Handle;
            public string Title;

            public Window(IntPtr handle, string title)
            {
                Handle = handle;
                Title = title;
            }
        }
    }

    /// <summary>
    /// Declarations of the gdi32.dll calls that the library makes.
    /// </summary>
    public class Gdi32
    {
        [DllImport("gdi32.dll")]
        public static extern int GetPixel(IntPtr hdc, int nXPos, int nYPos);
    }
}
