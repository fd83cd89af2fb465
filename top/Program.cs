using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace top
{
    /// <summary>
    /// Libs\top.dll: keeps the window whose handle is the argument on top of the others, without
    /// activating it.
    /// </summary>
    class Program
    {
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        const uint SWP_NOSIZE = 0x0001;
        const uint SWP_NOMOVE = 0x0002;
        const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("libdl.so.2")]
        static extern IntPtr dlopen(string file, int mode);

        static int Main(string[] args)
        {
            // Started as <folder>\Libs\top.dll, Mono looks for user32.dll one folder too high, so on
            // Unix its stand-in (libuser32.so) is loaded first from beside this file, before the
            // method that calls it is compiled.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                dlopen(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', '/')), "libuser32.so"), 2);
            return SetTopMost(new IntPtr(long.Parse(args[0]))) ? 0 : 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool SetTopMost(IntPtr hWnd)
        {
            return SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }
    }
}
