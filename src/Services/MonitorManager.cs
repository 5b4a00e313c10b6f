/*
 * Wraps user32 calls to count displays and to move a window's top-left corner onto a chosen
 * display. Both public methods enumerate monitors synchronously through EnumDisplayMonitors, with
 * a callback that collects each monitor's rectangle in enumeration order. The index passed to
 * PositionWindowOnMonitor refers to that order.
 */
using System;
using System.Runtime.InteropServices;
using Serilog;

namespace GarraRex.Orchestrator.Services
{
    public static class MonitorManager
    {
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        /// <summary>
        /// Matches the native enumeration callback; returning true continues to the next monitor.
        /// </summary>
        delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MONITORINFO
        {
            public int Size;
            public RECT Monitor;
            public RECT Work;
            public uint Flags;
        }

        /// <summary>
        /// Combined at the SetWindowPos call to keep the window's size and z-order while showing
        /// it.
        /// </summary>
        const uint SWP_NOSIZE = 0x0001;
        const uint SWP_NOZORDER = 0x0004;
        const uint SWP_SHOWWINDOW = 0x0040;

        public static int GetMonitorCount()
        {
            var monitors = new System.Collections.Generic.List<(RECT, long)>();
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData) =>
            {
                // Area is left at 0 here because only the count is used.
                monitors.Add((lprcMonitor, 0));
                return true;
            }, IntPtr.Zero);
            return monitors.Count;
        }

        /// <summary>
        /// An index within range selects that monitor; any other index falls back to the largest
        /// monitor by pixel area, with ties going to the earliest because the comparison is strict.
        /// For example, monitors of 1920x1080 and 3840x2160 with index 5 select index 1. With no
        /// monitors, indexing throws and the catch logs the error.
        /// </summary>
        public static void PositionWindowOnMonitor(IntPtr hWnd, int monitorIndex)
        {
            try 
            {
                // Collect all monitors with their resolution
                var monitors = new System.Collections.Generic.List<(RECT, long)>(); // RECT, Area
                
                EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData) =>
                {
                    // Casting the first operand to long makes the multiplication itself 64-bit.
                    long area = (long)(lprcMonitor.Right - lprcMonitor.Left) * (lprcMonitor.Bottom - lprcMonitor.Top);
                    monitors.Add((lprcMonitor, area));
                    return true;
                }, IntPtr.Zero);

                // Selection logic
                RECT target;
                if (monitorIndex >= 0 && monitorIndex < monitors.Count)
                {
                    target = monitors[monitorIndex].Item1;
                    Serilog.Log.Information("Positioning window {Handle} on CONFIG Monitor {Index}", hWnd, monitorIndex);
                }
                else
                {
                    int largestIdx = 0;
                    long maxArea = 0;
                    for (int i = 0; i < monitors.Count; i++)
                    {
                        if (monitors[i].Item2 > maxArea)
                        {
                            maxArea = monitors[i].Item2;
                            largestIdx = i;
                        }
                        Serilog.Log.Information("Detected Monitor {Index}: {Width}x{Height}", i, monitors[i].Item1.Right - monitors[i].Item1.Left, monitors[i].Item1.Bottom - monitors[i].Item1.Top);
                    }
                    target = monitors[largestIdx].Item1;
                    Serilog.Log.Warning("Monitor Index {Index} invalid. Falling back to LARGEST Monitor {FallbackIdx}", monitorIndex, largestIdx);
                }
                // Only the position changes: the window's top-left corner is placed at the
                // monitor's full-bounds corner, and cx and cy are ignored because of SWP_NOSIZE.
                SetWindowPos(hWnd, IntPtr.Zero, target.Left, target.Top, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_SHOWWINDOW);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "FAILED to position window on monitor");
            }
        }
    }
}
