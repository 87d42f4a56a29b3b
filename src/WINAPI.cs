/*
 * Wraps the user32 calls the overlay needs as static P/Invoke methods: window styles, foreground
 * window, class name, window rectangle and capture affinity. Two helpers read and write a window's
 * extended style as a flags enum through GetWindowLong and SetWindowLong with index GWL_EXSTYLE. A
 * caller therefore reads the style, changes its bits and writes the whole value back.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WINAPI
{
    /// <summary>
    /// The user32 calls, constants and types that the overlay uses.
    /// </summary>
    public static class USER32
    {
        public const int GWL_STYLE = -16;
        public const int GWL_EXSTYLE = -20;
        public const int WS_BORDER = 0x00800000;
        public const int WS_THICKFRAME = 0x00040000;
        public const int WS_EX_LAYERED = 0x00080000;
        public const int WS_EX_TRANSPARENT = 0x00000020;

        [Flags]
        public enum ExtendedWindowStyles
        {
            Transparent = 0x00000020,
            MINIMIZEBOX = 0x00020000
        }

        public enum WindowDisplayAffinity : uint
        {
            WDA_NONE = 0x00000000,
            WDA_EXCLUDEFROMCAPTURE = 0x00000011
        }

        /// <summary>
        /// Sequential layout keeps the fields in the native order left, top, right, bottom; a
        /// window's width is right minus left.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// The int from GetWindowLong is cast as it stands, so bits the enum doesn't name stay in
        /// the result.
        /// </summary>
        public static ExtendedWindowStyles GetExtendedWindowStyles(IntPtr hwnd)
        {
            return (ExtendedWindowStyles)GetWindowLong(hwnd, GWL_EXSTYLE);
        }

        /// <summary>
        /// Replaces the whole extended style, so to add Transparent to a style read as 0x00080000,
        /// write 0x00080020 rather than the flag alone.
        /// </summary>
        public static void SetExtendedWindowStyles(IntPtr hwnd, ExtendedWindowStyles styles)
        {
            SetWindowLong(hwnd, GWL_EXSTYLE, (int)styles);
        }

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hwnd, int nIndex);

        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hwnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hwnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool SetWindowDisplayAffinity(IntPtr hwnd, WindowDisplayAffinity dwAffinity);
    }
}
