/*
 * Picks the screen a panel should open on, finds that monitor's effective DPI, converts 96-DPI
 * logical sizes to pixels and places rectangles inside the screen's working area. OpeningScreen
 * follows the foreground window. ForScreen asks the monitor for its DPI, then falls back to the
 * system DPI and finally to 96. Scale, CenterOn and KeepOnScreen use those results to size and
 * position a window. The methods share no state, so callers chain the results themselves.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ShallowSeaControl
{
    internal static class ControlPanelDpi
    {
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow", ExactSpelling = true)]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "MonitorFromPoint", ExactSpelling = true)]
        private static extern IntPtr MonitorFromPoint(PointNative point, uint flags);

        [DllImport("shcore.dll", EntryPoint = "GetDpiForMonitor", ExactSpelling = true)]
        private static extern int GetDpiForMonitor(
            IntPtr monitor,
            int dpiType,
            out uint dpiX,
            out uint dpiY);

        [DllImport("user32.dll", EntryPoint = "GetDpiForSystem", ExactSpelling = true)]
        private static extern uint GetDpiForSystem();

        internal static Screen OpeningScreen()
        {
            IntPtr foreground = GetForegroundWindow();
            // With no foreground window the handle is zero, and the primary screen is used
            // instead.
            return foreground == IntPtr.Zero ? Screen.PrimaryScreen : Screen.FromHandle(foreground);
        }

        internal static int ForScreen(Screen screen)
        {
            Rectangle bounds = screen.Bounds;
            // The centre of the screen bounds identifies the monitor. For example, bounds with
            // Left 1920 and Width 2560 give X = 3200.
            PointNative midpoint = new PointNative
            {
                X = bounds.Left + bounds.Width / 2,
                Y = bounds.Top + bounds.Height / 2
            };

            try
            {
                // With this flag, a point that lies on no monitor still maps to the nearest one.
                IntPtr monitor = MonitorFromPoint(midpoint, 2 /* MONITOR_DEFAULTTONEAREST */);
                uint dpiX, dpiY;
                // The per-monitor value is used only when the call returns 0 and the horizontal
                // DPI lies between 96 and 768. Any other result falls through to the system-wide
                // query below.
                if (monitor != IntPtr.Zero &&
                    GetDpiForMonitor(monitor, 0 /* MDT_EFFECTIVE_DPI */, out dpiX, out dpiY) == 0 &&
                    dpiX >= 96 && dpiX <= 768)
                {
                    return (int)dpiX;
                }
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }

            try
            {
                return (int)GetDpiForSystem();
            }
            catch (EntryPointNotFoundException)
            {
                // If GetDpiForSystem is also unavailable, the baseline of 96 DPI (100%) is
                // returned.
                return 96;
            }
        }

        /// <summary>
        /// Each side is multiplied by dpi/96 and rounded. For example, 400x300 at 144 DPI gives
        /// 600x450. Math.Round sends exact halves to the even integer, so 5 at 120 DPI (6.25) gives
        /// 6.
        /// </summary>
        internal static Size Scale(Size logicalSize, int dpi)
        {
            return new Size(
                (int)Math.Round(logicalSize.Width * dpi / 96.0),
                (int)Math.Round(logicalSize.Height * dpi / 96.0));
        }

        /// <summary>
        /// WorkingArea excludes docked bars such as the taskbar. If the size is larger than the
        /// area, the result lies left of or above the area.
        /// </summary>
        internal static Point CenterOn(Screen screen, Size size)
        {
            Rectangle area = screen.WorkingArea;
            return new Point(
                area.Left + (area.Width - size.Width) / 2,
                area.Top + (area.Height - size.Height) / 2);
        }

        /// <summary>
        /// Each axis is first limited so the far edge stays inside, then so the near edge does.
        /// Because Max is applied last, a window larger than the area is pinned to its left or top.
        /// For example, Left 1900 with width 300 in an area spanning 0 to 1920 becomes 1620.
        /// </summary>
        internal static Point KeepOnScreen(Screen screen, Rectangle bounds)
        {
            Rectangle area = screen.WorkingArea;
            return new Point(
                Math.Max(area.Left, Math.Min(bounds.Left, area.Right - bounds.Width)),
                Math.Max(area.Top, Math.Min(bounds.Top, area.Bottom - bounds.Height)));
        }

        /// <summary>
        /// Sequential layout matches the native two-int point that MonitorFromPoint takes by value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PointNative
        {
            internal int X;
            internal int Y;
        }
    }
}
