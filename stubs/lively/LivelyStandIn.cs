// Stand-in for Lively Wallpaper's command line (see Lively.c): keeps Lively's
// files the way ShallowSeaControl reads them.  Monitors are the displays Mono's
// Screen.AllScreens reports (index = position + 1).  No wallpaper is rendered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class LivelyStandIn
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lively Wallpaper");

    private static int Main(string[] args)
    {
        try
        {
            Directory.CreateDirectory(Root);
            if (args.Length == 2 && args[0] == "--showApp") return Start();
            if (args.Length == 5 && args[0] == "setwp" && args[1] == "--file" && args[3] == "--monitor") return SetWallpaper(args[2], Monitor(args[4]));
            if (args.Length == 3 && args[0] == "closewp" && args[1] == "--monitor") return CloseWallpaper(Monitor(args[2]));
            if (args.Length == 5 && args[0] == "setprop" && args[1] == "--monitor" && args[3] == "--property") return SetProperty(Monitor(args[2]), args[4]);
            return Fail("unknown command: " + string.Join(" ", args));
        }
        catch (Exception error)
        {
            return Fail(error.Message);
        }
    }

    private static int Start()
    {
        Dictionary<string, object> settings = Settings();
        settings["SelectedDisplay"] = ScreenEntry(PrimaryIndex());
        if (!settings.ContainsKey("WallpaperArrangement")) settings["WallpaperArrangement"] = 0;
        if (!settings.ContainsKey("InputForward")) settings["InputForward"] = 1;
        Write(SettingsPath, settings);
        if (!File.Exists(LayoutPath)) Write(LayoutPath, new List<object>());
        return 0;
    }

    private static int SetWallpaper(string folder, int monitor)
    {
        folder = Path.GetFullPath(folder);
        if (!File.Exists(Path.Combine(folder, "LivelyInfo.json"))) return Fail("not a wallpaper folder: " + folder);
        List<object> layout = Layout();
        layout.RemoveAll(item => MonitorOf(item) == monitor);
        layout.Add(new Dictionary<string, object> { { "LivelyScreen", ScreenEntry(monitor) }, { "LivelyInfoPath", folder } });
        string saved = PropertiesPath(folder, monitor);
        string package = Path.Combine(folder, "LivelyProperties.json");
        if (!File.Exists(saved) && File.Exists(package))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(saved));
            File.Copy(package, saved);
        }
        Write(LayoutPath, layout);
        return 0;
    }

    private static int CloseWallpaper(int monitor)
    {
        List<object> layout = Layout();
        layout.RemoveAll(item => MonitorOf(item) == monitor);
        Write(LayoutPath, layout);
        return 0;
    }

    private static int SetProperty(int monitor, string assignment)
    {
        int split = assignment.IndexOf('=');
        if (split <= 0) return Fail("property must be key=value");
        string key = assignment.Substring(0, split), text = assignment.Substring(split + 1);
        object entry = Layout().Find(item => MonitorOf(item) == monitor);
        if (entry == null) return Fail("no wallpaper is running on monitor " + monitor);
        string path = PropertiesPath(Convert.ToString(((Dictionary<string, object>)entry)["LivelyInfoPath"]), monitor);
        Dictionary<string, object> properties = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
        object raw;
        Dictionary<string, object> property = properties.TryGetValue(key, out raw) ? raw as Dictionary<string, object> : null;
        if (property == null) return Fail("property not found: " + key);
        switch (Convert.ToString(property["type"]))
        {
            case "slider": property["value"] = double.Parse(text, CultureInfo.InvariantCulture); break;
            case "checkbox": property["value"] = bool.Parse(text); break;
            case "dropdown": property["value"] = int.Parse(text, CultureInfo.InvariantCulture); break;
            case "button": return 0; // a press reaches the running wallpaper; nothing is saved
            default: property["value"] = text; break;
        }
        Write(path, properties);
        return 0;
    }

    private static int Monitor(string text)
    {
        int index;
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) || index < 1 || index > Screen.AllScreens.Length)
            throw new ArgumentException("monitor not found: " + text);
        return index;
    }

    private static int PrimaryIndex()
    {
        Screen[] screens = Screen.AllScreens;
        for (int i = 0; i < screens.Length; i++) if (screens[i].Primary) return i + 1;
        return 1;
    }

    private static Dictionary<string, object> ScreenEntry(int monitor)
    {
        Screen screen = Screen.AllScreens[monitor - 1];
        return new Dictionary<string, object>
        {
            { "DeviceId", screen.DeviceName }, { "DeviceName", screen.DeviceName },
            { "DisplayName", "显示器 " + monitor }, { "Index", monitor }, { "IsPrimary", screen.Primary }, { "isStale", false }
        };
    }

    private static int MonitorOf(object item)
    {
        Dictionary<string, object> screen = ((Dictionary<string, object>)item)["LivelyScreen"] as Dictionary<string, object>;
        return screen == null ? -1 : Convert.ToInt32(screen["Index"], CultureInfo.InvariantCulture);
    }

    private static string SettingsPath { get { return Path.Combine(Root, "Settings.json"); } }
    private static string LayoutPath { get { return Path.Combine(Root, "WallpaperLayout.json"); } }

    private static Dictionary<string, object> Settings()
    {
        return File.Exists(SettingsPath) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsPath, Encoding.UTF8)) : new Dictionary<string, object>();
    }

    private static List<object> Layout()
    {
        object[] items = File.Exists(LayoutPath) ? Json.DeserializeObject(File.ReadAllText(LayoutPath, Encoding.UTF8)) as object[] : null;
        return items == null ? new List<object>() : new List<object>(items);
    }

    private static string PropertiesPath(string wallpaper, int monitor)
    {
        object custom;
        string library = Settings().TryGetValue("WallpaperDir", out custom) && Path.IsPathRooted(Convert.ToString(custom))
            ? Convert.ToString(custom) : Path.Combine(Root, "Library");
        return Path.Combine(library, "SaveData", "wpdata", Path.GetFileName(wallpaper.TrimEnd('/')), monitor.ToString(CultureInfo.InvariantCulture), "LivelyProperties.json");
    }

    private static void Write(string path, object value)
    {
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, Json.Serialize(value), new UTF8Encoding(false));
        File.Copy(temporary, path, true);
        File.Delete(temporary);
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        return 1;
    }
}
