using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ShallowSeaControl
{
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
}
