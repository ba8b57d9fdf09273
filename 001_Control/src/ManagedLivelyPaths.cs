using System;
using System.IO;

namespace ShallowSeaControl
{
    // The offline installer lays Lively and the panel's browser cache in a
    // "<install folder>-Dependencies" folder beside the control panel folder.
    internal static class ManagedLivelyPaths
    {
        internal static string DependenciesDirectory()
        {
            string panel = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string parent = Path.GetDirectoryName(panel);
            return parent == null ? null : Path.Combine(parent, Path.GetFileName(panel) + "-Dependencies");
        }

        internal static string Executable()
        {
            string dependencies = DependenciesDirectory();
            return dependencies == null ? null : Path.Combine(dependencies, "Lively Wallpaper", "Lively.exe");
        }
    }

    internal static class InstalledWebViewProfiles
    {
        internal static string Get(string name)
        {
            string dependencies = ManagedLivelyPaths.DependenciesDirectory();
            string root = dependencies != null && Directory.Exists(dependencies)
                ? Path.Combine(dependencies, "WebView2")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShallowSeaWallpaper", "WebView2");
            string path = Path.Combine(root, name);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
