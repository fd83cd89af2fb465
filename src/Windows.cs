/*
 * Wraps user32 window calls to list child windows with their class names, find windows by class
 * and title pattern, and read window info. It also starts a helper process to change a window's
 * z-order. Child enumeration fills an ArrayList passed by reference to the EnumWindowProc
 * callback.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace psClick {
  public class Windows {
    public static ArrayList GetChildWindows(IntPtr parent) {
      var result = new ArrayList();
      EnumWindowProc callback = new EnumWindowProc(EnumWindow);
      User32.EnumChildWindows(parent, callback, ref result);

      return result;
    }
    /// <summary>
    /// Returning true tells EnumChildWindows to keep going, so every child is added.
    /// </summary>
    private static bool EnumWindow(IntPtr handle, ref ArrayList list) {
      StringBuilder ClassName = new StringBuilder(32767);
      User32.GetClassName(handle, ClassName, 32767);
      list.Add(new User32.ChildWindow(handle, ClassName.ToString()));
      return true;
    }

    private static ArrayList FindWindow(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow, string Title) {
      ArrayList result = new ArrayList();
      StringBuilder strbTitle = new StringBuilder(32767);
      IntPtr hControl = User32.FindWindowEx(hwndParent, hwndChildAfter, lpszClass, lpszWindow);
      String strTitle = "";
      // Title is used as a regex pattern that needs at least one character on each side, so "Note"
      // matches "a Note b" but not "Note" alone.
      String strMatch = String.Format(".+{0}.+", Title);
      Regex rx = new Regex(strMatch);
      while (hControl != IntPtr.Zero) {
        if (User32.GetWindowText(hControl, strbTitle, 32767) > 0 || Title.Equals("")) {
          strTitle = strbTitle.ToString();
          if (!Title.Equals("") && rx.IsMatch(strTitle)) {
            result.Add(new User32.Window(hControl, strTitle));
          }
          // An empty Title accepts every window found, even one with no text.
          if (Title.Equals("")) {
            result.Add(new User32.Window(hControl, strTitle));
          }
        }
        // Searching after the last handle moves the loop forward until FindWindowEx returns zero.
        hControl = User32.FindWindowEx(hwndParent, hControl, lpszClass, lpszWindow);
      }
      return result;
    }

    public static User32.WINDOWINFO GetWindowInformation(IntPtr hwnd) {
      var pwi = new User32.WINDOWINFO();
      // GetWindowInfo needs cbSize set to the struct size first.
      pwi.cbSize = Marshal.SizeOf(typeof(User32.WINDOWINFO));
      User32.GetWindowInfo(hwnd, ref pwi);
      return pwi;
    }
    public static void SetWindowTopMostNoActivate(IntPtr hwnd) {

      // Libs\top.dll is run from the assembly folder and gets the handle as a decimal argument.
      // Only the Process object is disposed, without waiting for the process to exit.
      var info = new ProcessStartInfo(Path.GetDirectoryName(typeof(Windows).Assembly.Location) + "\\Libs\\top.dll");
      info.WindowStyle = ProcessWindowStyle.Hidden;
      info.Arguments = hwnd.ToString();
      info.UseShellExecute = false;
      Process.Start(info).Dispose();
      return;

    }

    internal delegate bool EnumWindowProc(IntPtr hWnd, [MarshalAs(UnmanagedType.IUnknown)] ref ArrayList parameter);
  }
}
