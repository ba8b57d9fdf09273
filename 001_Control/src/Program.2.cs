using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;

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
}
