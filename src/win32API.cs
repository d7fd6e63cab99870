/*
 * Declares P/Invoke entry points into user32 and kernel32 for finding windows, enumerating child
 * windows, reading a window's client rectangle, posting window messages, and reading and writing
 * INI-file values, plus the callback, struct and message constant those calls take.
 */
using System;
using System.Runtime.InteropServices;

namespace AldeTo
{
    /// <summary>
    /// the Windows API functions that Program calls
    /// </summary>
    class win32API
    {
        /// <summary>
        /// Signature of the per-window callback that EnumChildWindows invokes; returning false
        /// stops the enumeration.
        /// </summary>
        public delegate bool CallBack(IntPtr hwnd, int lParam);

        /// <summary>
        /// Sequential layout keeps the four ints in the Win32 RECT order, so GetClientRect's out
        /// parameter marshals correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        public enum MouseMessages
        {
            WM_MOUSEMOVE = 0x0200
        }

        [DllImport("user32")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32")]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32")]
        public static extern bool EnumChildWindows(IntPtr hWndParent, CallBack lpfn, int lParam);

        [DllImport("user32")]
        public static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        /// <summary>
        /// Fills retVal with at most size characters, including the terminating null, and returns
        /// the count copied without it.
        /// </summary>
        [DllImport("kernel32")]
        public static extern uint GetPrivateProfileString(string section, string key, string def, [In, Out] char[] retVal, int size, string filePath);

        [DllImport("kernel32")]
        public static extern bool WritePrivateProfileString(string section, string key, string val, string filePath);
    }
}
