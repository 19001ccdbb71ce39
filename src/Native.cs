using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Bradevex
{
    // Every Windows call the program makes, with the constants and structs they take. Off Windows
    // the DLL names are sent to the stand-in in stubs/win32 by the dllmap in its app.config.
    static class Native
    {
        /// <summary>
        /// IntPtr has no const form, so the DPI context is a readonly field. It is a pseudo-handle
        /// value and does not point to anything.
        /// </summary>
        public static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new IntPtr(-4);
        /// <summary>
        /// Posting to this handle reaches every top-level window, so a second launch can reach the
        /// running copy without knowing its handle.
        /// </summary>
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);
        // A registered message, so a second launch can ask the running copy to show itself
        // without colliding with any other program's private message numbers.
        public static readonly int WM_SHOW_EXISTING = RegisterWindowMessage("Bradevex.ShowExisting");

        public const int WS_EX_TOOLWINDOW = 0x00000080, WS_EX_NOACTIVATE = 0x08000000;
        public const int WS_EX_TRANSPARENT = 0x00000020, WS_EX_LAYERED = 0x00080000;
        /// <summary>
        /// These are uint because SetWindowDisplayAffinity takes a uint. The tests compare the
        /// affinity they read back against these values.
        /// </summary>
        public const uint WDA_NONE = 0x0, WDA_EXCLUDEFROMCAPTURE = 0x11;
        public const int ULW_ALPHA = 0x2;
        public const int DWMWA_CLOAK = 13;
        /// <summary>
        /// GetCurrentPackageFullName returns this when the process has no package identity.
        /// </summary>
        public const int APPMODEL_ERROR_NO_PACKAGE = 15700;

        /// <summary>
        /// Sequential layout keeps the fields in declared order, matching the Win32 layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE { public int cx, cy; }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x, y;
            public POINT(int x, int y) { this.x = x; this.y = y; }
        }

        /// <summary>
        /// With Pack = 1 the four bytes stay exactly four bytes long, which is the size
        /// UpdateLayeredWindow reads through pblend.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BLENDFUNCTION { public byte Op, Flags, Alpha, Format; }

        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        /// <summary>
        /// This is called from the WM_SHOW_EXISTING initializer. The same name gives the same
        /// number in every process.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int RegisterWindowMessage(string name);
        [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);
        [DllImport("user32.dll")]
        public static extern bool UpdateLayeredWindow(IntPtr hWnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize,
            IntPtr hdcSrc, ref POINT pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);
        [DllImport("user32.dll")] public static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool redraw);

        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);

        /// <summary>
        /// value is passed by reference and size is its byte count: sizeof(int), 4, for
        /// DWMWA_CLOAK.
        /// </summary>
        [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr hWnd, int attr, ref int value, int size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetCurrentPackageFullName(ref int length, StringBuilder name);
    }
}
