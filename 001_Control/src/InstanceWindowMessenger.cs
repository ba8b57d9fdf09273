/*
 * Walks the top-level windows that carry the panel's exact title and skips those of this process.
 * It posts the given message to the first match owned by any other process, and reports whether
 * the message was queued, refused, or had no window to go to.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ShallowSeaControl
{
    // Finds the control panel window of the instance already running in this
    // session and posts one of ControlPanelForm's private window messages to it.
    internal static class InstanceWindowMessenger
    {
        internal const string PanelTitle = "浅海鱼群 · 控制面板";

        internal static InstanceMessageResult Send(uint message)
        {
            try
            {
                uint self = (uint)Process.GetCurrentProcess().Id;
                IntPtr window = IntPtr.Zero;
                // With a zero parent, FindWindowEx searches top-level windows and resumes after
                // the window it found last, so each pass moves to the next match until it returns
                // zero.
                while ((window = FindWindowEx(IntPtr.Zero, window, null, PanelTitle)) != IntPtr.Zero)
                {
                    uint owner;
                    GetWindowThreadProcessId(window, out owner);
                    // continue resumes the search after this window, so a window of this process,
                    // or one whose owner could not be read, is passed over.
                    if (owner == 0 || owner == self) continue;
                    // PostMessage only queues the message, so Posted does not mean the target has
                    // acted on it yet.
                    return PostMessage(window, message, IntPtr.Zero, IntPtr.Zero)
                        ? InstanceMessageResult.Posted : InstanceMessageResult.Failed;
                }
                return InstanceMessageResult.NoTarget;
            }
            catch (DllNotFoundException) { return InstanceMessageResult.Failed; }
            catch (EntryPointNotFoundException) { return InstanceMessageResult.Failed; }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string title);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    }
}
