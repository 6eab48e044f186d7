/*
 * Wraps the Win32 and shcore calls the window needs: starting a caption drag from a client-area
 * request, fitting maximized bounds to the monitor work area, reading the DPI of the monitor under
 * the cursor, and sampling CPU and memory load. The message, hit-test and style constants are
 * shared with the form's WndProc and CreateParams. Usage keeps the previous system-time sample in
 * static fields, so its CPU figure compares consecutive calls and is null on the first call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EgoTweaks
{
    // Minimal native surface for FennetoTweaks (win32): frameless window, taskbar persistence,
    // native resizing + maximize-fit, system-metric based gauges. No HTTP server anywhere.
    internal static class Native
    {
        public const int WM_NCHITTEST = 0x0084;
        public const int WM_GETMINMAXINFO = 0x0024;
        public const int WM_NCLBUTTONDOWN = 0x00A1;
        public const int WM_DPICHANGED = 0x02E0;

        public const int HTCLIENT = 1, HTCAPTION = 2, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12,
            HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;

        public const int WS_MINIMIZEBOX = 0x00020000;
        public const int WS_MAXIMIZEBOX = 0x00010000;
        public const int WS_SYSMENU = 0x00080000;

        private const uint MONITOR_DEFAULTTONEAREST = 2;

        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        public static void BeginDrag(IntPtr hwnd)
        {
            // A nonzero metric 23 makes the code poll key 2 instead of 1; if the high bit 0x8000
            // shows that key is not held, no drag starts.
            int button = GetSystemMetrics(23) != 0 ? 2 : 1;
            if ((GetAsyncKeyState(button) & 0x8000) == 0) { return; }
            POINT p;
            GetCursorPos(out p);
            // Releasing capture and posting a caption button-down hands the move to the system's
            // own drag loop.
            ReleaseCapture();
            // X goes in the low word and Y in the high word; masking stores negative coordinates
            // as 16-bit two's complement, so x = -10 becomes 0xFFF6.
            int pos = (p.X & 0xffff) | ((p.Y & 0xffff) << 16);
            PostMessage(hwnd, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, (IntPtr)pos);
        }

        [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public static void FitMaximized(IntPtr hwnd, IntPtr lParam)
        {
            // Uses the monitor nearest the window; if that monitor or its info is unavailable, the
            // structure is left as the default handling set it.
            IntPtr mon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (mon == IntPtr.Zero) { return; }
            MONITORINFO mi = new MONITORINFO();
            // cbSize must be set before GetMonitorInfo is called.
            mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
            if (!GetMonitorInfo(mon, ref mi)) { return; }
            MINMAXINFO info = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
            // The maximized position is relative to the monitor origin, so a 40-px taskbar at the
            // top gives Y = 40.
            info.ptMaxPosition.X = mi.rcWork.Left - mi.rcMonitor.Left;
            info.ptMaxPosition.Y = mi.rcWork.Top - mi.rcMonitor.Top;
            info.ptMaxSize.X = mi.rcWork.Right - mi.rcWork.Left;
            info.ptMaxSize.Y = mi.rcWork.Bottom - mi.rcWork.Top;
            // Work area covers the whole monitor: shrink the height by one px.
            if (mi.rcWork.Left == mi.rcMonitor.Left && mi.rcWork.Top == mi.rcMonitor.Top
                && mi.rcWork.Right == mi.rcMonitor.Right && mi.rcWork.Bottom == mi.rcMonitor.Bottom)
            {
                info.ptMaxSize.Y -= 1;
            }
            // Writes the edited structure back into the message memory; false means the old
            // contents are not freed first.
            Marshal.StructureToPtr(info, lParam, false);
        }

        // DPI of the monitor under the cursor, or the fallback.
        public static int DpiAtCursor(int fallback)
        {
            // Any exception from these calls ends in the fallback instead of stopping startup.
            try
            {
                POINT p;
                GetCursorPos(out p);
                IntPtr mon = MonitorFromPoint(p, MONITOR_DEFAULTTONEAREST);
                uint x, y;
                // The monitor DPI is used only when the call returns 0 and reports a positive X
                // DPI.
                if (mon != IntPtr.Zero && GetDpiForMonitor(mon, 0, out x, out y) == 0 && x > 0)
                {
                    return (int)x;
                }
            }
            catch { }
            return fallback;
        }

        // System-metric usage for the status gauges (no counters, nothing to install).
        private static readonly object usageLock = new object();
        /// <summary>
        /// Holds the previous sample, shared by every caller; usageLock serializes access because
        /// Usage runs on pool threads and calls can overlap.
        /// </summary>
        private static ulong lastIdle, lastTotal;

        [DllImport("kernel32.dll")]
        private static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);

        /// <summary>
        /// Combines the two 32-bit halves into one 64-bit tick count.
        /// </summary>
        private struct FILETIME { public uint Low, High; public ulong Value { get { return ((ulong)High << 32) | Low; } } }

        [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

        private struct MEMORYSTATUSEX
        {
            public uint dwLength, dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        public static Dictionary<string, object> Usage()
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            FILETIME idle, kernel, user;
            object cpu = null;
            if (GetSystemTimes(out idle, out kernel, out user))
            {
                lock (usageLock)
                {
                    ulong total = kernel.Value + user.Value; // kernel time includes idle
                    // On the first call (lastTotal still 0), or when no time has passed, cpu stays
                    // null.
                    if (lastTotal != 0 && total > lastTotal)
                    {
                        // With an idle delta of 300 and a total delta of 1000, busy = 0.7, giving
                        // 70, clamped to 0–100.
                        double busy = 1.0 - (double)(idle.Value - lastIdle) / (total - lastTotal);
                        cpu = Math.Max(0.0, Math.Min(100.0, busy * 100.0));
                    }
                    // The sample is stored even when no figure was produced, so the next call has
                    // a baseline.
                    lastIdle = idle.Value;
                    lastTotal = total;
                }
            }
            r["cpu"] = cpu;
            MEMORYSTATUSEX m = new MEMORYSTATUSEX();
            // dwLength must hold the structure size before the call.
            m.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            if (GlobalMemoryStatusEx(ref m))
            {
                // Values are bytes as doubles; if the call fails, both RAM keys are left out of
                // the result.
                r["ramTotal"] = (double)m.ullTotalPhys;
                r["ramUsed"] = (double)(m.ullTotalPhys - m.ullAvailPhys);
            }
            return r;
        }

        [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X; public int Y; }
        [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] public struct MINMAXINFO
        {
            public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize;
        }
        [StructLayout(LayoutKind.Sequential)] public struct MONITORINFO
        {
            public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags;
        }

        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
        [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO mi);
    }
}
