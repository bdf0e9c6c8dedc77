/*
 * Handles the Win32 message WM_GETMINMAXINFO in a method shaped as a WPF HwndSourceHook. It finds
 * the monitor nearest the window and reads that monitor's full and work rectangles. It then
 * rewrites the maximized position and size in the MINMAXINFO that lParam points to. Every other
 * message, and any failed monitor lookup, returns zero with handled left false, so default
 * handling applies. The private structs mirror the Win32 layouts that these calls read and write.
 */
using System;
using System.Runtime.InteropServices;

namespace FaxAssistManager.Helpers
{
    /// <summary>
    /// Window messages of FaxWindow, which draws its own title bar: maximized, it fills the work area of its
    /// monitor and leaves the taskbar visible.
    /// </summary>
    internal static class NativeCode
    {
        private const int WM_GETMINMAXINFO = 0x0024;

        private const int MONITOR_DEFAULTTONEAREST = 2;

        internal static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_GETMINMAXINFO)
            {
                return IntPtr.Zero;
            }

            // GetMonitorInfo reads cbSize to learn which structure it is filling, so the size must
            // be set before the call.
            MONITORINFO monitorInfo = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            // If either lookup fails, the message stays unhandled and Windows uses its default
            // maximized size.
            if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref monitorInfo))
            {
                MINMAXINFO minMaxInfo = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
                // ptMaxPosition is relative to the monitor's own origin, so it is the work area's
                // offset from the monitor's top-left corner. For example, a 1920x1080 monitor at
                // 0,0 with a 40-pixel taskbar on the left gives rcWork.left 40, a position of 40,0
                // and a size of 1880x1080.
                minMaxInfo.ptMaxPosition.x = monitorInfo.rcWork.left - monitorInfo.rcMonitor.left;
                minMaxInfo.ptMaxPosition.y = monitorInfo.rcWork.top - monitorInfo.rcMonitor.top;
                minMaxInfo.ptMaxSize.x = monitorInfo.rcWork.right - monitorInfo.rcWork.left;
                minMaxInfo.ptMaxSize.y = monitorInfo.rcWork.bottom - monitorInfo.rcWork.top;
                // The changes are copied back into the caller's buffer so Windows sees them.
                // Setting handled to true stops WPF from processing the message further.
                Marshal.StructureToPtr(minMaxInfo, lParam, true);
                handled = true;
            }

            return IntPtr.Zero;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO monitorInfo);

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// Sequential layout marshals fields in declaration order, so this order must match the
        /// Win32 MINMAXINFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }
    }
}
