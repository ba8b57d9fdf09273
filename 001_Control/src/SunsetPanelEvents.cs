using System;

namespace ShallowSeaControl
{
    internal enum SunsetAction
    {
        DragWindow,
        Minimize,
        Maximize,
        Close,
        ActivateWallpaper,
        SelectTheme,
        CheckForUpdates,
        ToggleTaskbarTransparency,
        ToggleClickFeeding
    }

    sealed class SunsetActionEventArgs : EventArgs
    {
        internal SunsetAction Action { get; private set; }
        internal int ThemeId { get; private set; }

        internal SunsetActionEventArgs(SunsetAction action, int themeId = -1) {
            Action = action;
            ThemeId = themeId;
        }
    }

    sealed class WaveSettingsEventArgs : EventArgs
    {
        internal bool ApplyMode { get; private set; }

        internal WaveSettingsEventArgs(bool applyMode) { ApplyMode = applyMode; }
    }
}
