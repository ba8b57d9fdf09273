/*
 * Immutable event-argument types that carry panel requests (account, password change, display
 * theme and close, setting, action) and page changes to subscribers. Each property has a private
 * setter that only its constructor assigns, so a handler sees exactly the values the raiser
 * passed. Nothing is validated or defaulted, and null strings pass through unchanged.
 */
using System;

namespace ShallowSeaControl
{
    /// <summary>
    /// Operation is a free-form string, so handlers must compare it themselves; an unknown value is
    /// not rejected here.
    /// </summary>
    internal sealed class PanelAccountRequestEventArgs : EventArgs
    {
        internal string Operation { get; private set; }
        internal string Username { get; private set; }
        internal string Password { get; private set; }

        internal PanelAccountRequestEventArgs(string operation, string username, string password)
        {
            Operation = operation;
            Username = username;
            Password = password;
        }
    }

    internal sealed class PanelPasswordChangeEventArgs : EventArgs
    {
        internal string CurrentPassword { get; private set; }
        internal string NewPassword { get; private set; }

        internal PanelPasswordChangeEventArgs(string currentPassword, string newPassword)
        {
            CurrentPassword = currentPassword;
            NewPassword = newPassword;
        }
    }

    /// <summary>
    /// MonitorIndex and DeviceName are stored unchecked; nothing here ensures they refer to the
    /// same display or that the index is in range.
    /// </summary>
    internal sealed class PanelDisplayThemeRequestEventArgs : EventArgs
    {
        internal int MonitorIndex { get; private set; }
        internal string DeviceName { get; private set; }
        internal int ThemeId { get; private set; }

        internal PanelDisplayThemeRequestEventArgs(int monitorIndex, string deviceName, int themeId)
        {
            MonitorIndex = monitorIndex;
            DeviceName = deviceName;
            ThemeId = themeId;
        }
    }

    internal sealed class PanelDisplayCloseRequestEventArgs : EventArgs
    {
        internal int MonitorIndex { get; private set; }
        internal string DeviceName { get; private set; }

        internal PanelDisplayCloseRequestEventArgs(int monitorIndex, string deviceName)
        {
            MonitorIndex = monitorIndex;
            DeviceName = deviceName;
        }
    }

    /// <summary>
    /// Value is typed as object, so a handler must cast it according to Field, and a mismatched
    /// type surfaces only at that cast.
    /// </summary>
    internal sealed class PanelSettingRequestEventArgs : EventArgs
    {
        internal string Field { get; private set; }
        internal object Value { get; private set; }
        internal string Phase { get; private set; }

        internal PanelSettingRequestEventArgs(string field, object value, string phase)
        {
            Field = field;
            Value = value;
            Phase = phase;
        }
    }

    /// <summary>
    /// ScreenX, ScreenY and MonitorIndex are nullable, so a raiser can leave them unset with null.
    /// NetLevel and CannonLevel are plain ints and always carry whatever number was passed.
    /// </summary>
    internal sealed class PanelActionRequestEventArgs : EventArgs
    {
        internal string Action { get; private set; }
        internal int? ScreenX { get; private set; }
        internal int? ScreenY { get; private set; }
        internal string ResizeEdge { get; private set; }
        internal int? MonitorIndex { get; private set; }
        internal string DeviceName { get; private set; }
        internal int NetLevel { get; private set; }
        internal int CannonLevel { get; private set; }

        /// <summary>
        /// The edge parameter is stored as ResizeEdge.
        /// </summary>
        internal PanelActionRequestEventArgs(string action, int? screenX, int? screenY, string edge,
            int? monitorIndex, string deviceName, int netLevel, int cannonLevel)
        {
            Action = action;
            ScreenX = screenX;
            ScreenY = screenY;
            ResizeEdge = edge;
            MonitorIndex = monitorIndex;
            DeviceName = deviceName;
            NetLevel = netLevel;
            CannonLevel = cannonLevel;
        }
    }

    internal sealed class PanelPageChangedEventArgs : EventArgs
    {
        internal string Page { get; private set; }

        internal PanelPageChangedEventArgs(string page)
        {
            Page = page;
        }
    }
}
