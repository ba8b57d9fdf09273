/*
 * Controls the panel window's visibility at startup and on user request. InitializeHidden creates
 * the window and hides it when the launching process asked for a hidden start.
 * EnsureVisibleForUser brings the window back from hidden, minimized or natively hidden states.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ShallowSeaControl {
    internal static class PanelWindowVisibility {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern void GetStartupInfo(out StartupInfo info);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll")]
        internal static extern bool IsWindowVisible(IntPtr window);

        internal static void InitializeHidden(Form panel) {
            // Reading Handle forces the native window to be created before ShowWindow is used on
            // it.
            IntPtr window = panel.Handle;
            StartupInfo startup;
            GetStartupInfo(out startup);
            const uint startfShowWindow = 0x00000001;
            const int swHide = 0;
            // 0x1 is STARTF_USESHOWWINDOW; ShowWindow in the startup info is meaningful only when
            // that flag is set, and the window is hidden only if it asks for SW_HIDE.
            if ((startup.Flags & startfShowWindow) != 0 && startup.ShowWindow == swHide) {
                ShowWindow(window, swHide);
            }
        }

        internal static void EnsureVisibleForUser(Form panel) {
            if (!panel.Visible) panel.Show();
            if (panel.WindowState == FormWindowState.Minimized) panel.WindowState = FormWindowState.Normal;
            // Visible can be true while the native window is hidden by InitializeHidden, so the
            // Win32 state is checked; 5 is SW_SHOW.
            if (!IsWindowVisible(panel.Handle)) {
                const int swShow = 5;
                ShowWindow(panel.Handle, swShow);
            }
        }

        /// <summary>
        /// The field order and sizes follow Win32 STARTUPINFOW for sequential marshaling, and
        /// GetStartupInfo fills in every field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo {
            internal Int32 Size;
            internal IntPtr Reserved;
            internal IntPtr Desktop;
            internal IntPtr Title;
            internal UInt32 X;
            internal UInt32 Y;
            internal UInt32 XSize;
            internal UInt32 YSize;
            internal UInt32 XCountChars;
            internal UInt32 YCountChars;
            internal UInt32 FillAttribute;
            internal UInt32 Flags;
            internal UInt16 ShowWindow;
            internal UInt16 ReservedSize;
            internal IntPtr ReservedData;
            internal IntPtr StandardInput;
            internal IntPtr StandardOutput;
            internal IntPtr StandardError;
        }
    }
}
