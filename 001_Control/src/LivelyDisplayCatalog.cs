/*
 * Builds a per-screen picture of where a Lively wallpaper runs and whether screen indexes can be
 * used as targets. Read seeds one LivelyDisplay per Windows screen. ReadWithDisplays then resets
 * those objects and fills them from Settings.json and WallpaperLayout.json in the settings folder,
 * matching entries to screens by device name. CheckAnchor feeds the shared trusted and
 * contradiction flags, while malformed layout entries clear the completeness flag. Theme ids are
 * read last, and only for screens whose layout is complete and whose wallpaper path equals the one
 * passed in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ShallowSeaControl
{
    /// <summary>
    /// Mutable per-screen record that ReadWithDisplays overwrites on each read, except Index,
    /// DeviceName and IsPrimary.
    /// </summary>
    internal sealed class LivelyDisplay
    {
        public int Index { get; internal set; }
        public string DeviceName { get; internal set; }
        public string DisplayName { get; internal set; }
        public bool IsPrimary { get; internal set; }
        /// <summary>
        /// Meaningful only when WallpaperStateKnown is true; an incomplete layout forces it false.
        /// </summary>
        public bool IsWallpaperActive { get; internal set; }
        public bool WallpaperStateKnown { get; internal set; }
        public string CurrentWallpaperPath { get; internal set; }
        public int ThemeId { get; internal set; }
        /// <summary>
        /// Same value for every display in one read: true only if some entry confirmed its index
        /// and no entry contradicted one.
        /// </summary>
        public bool CanTarget { get; internal set; }
    }

    internal static class LivelyDisplayCatalog
    {
        /// <summary>
        /// Numbers screens from 1 in array order, so screens[0] becomes Index 1; a null array
        /// returns an empty list without reading any file.
        /// </summary>
        internal static IList<LivelyDisplay> Read(string settingsRoot, string library, string wallpaper, System.Windows.Forms.Screen[] screens)
        {
            var result = new List<LivelyDisplay>();
            if (screens == null) return result;
            for (int i = 0; i < screens.Length; i++)
                result.Add(new LivelyDisplay { Index = i + 1, DeviceName = screens[i].DeviceName, DisplayName = "显示器 " + (i + 1).ToString(CultureInfo.InvariantCulture), IsPrimary = screens[i].Primary, CurrentWallpaperPath = string.Empty, ThemeId = -1 });
            return ReadWithDisplays(settingsRoot, library, wallpaper, result);
        }

        internal static IList<LivelyDisplay> ReadWithDisplays(string settingsRoot, string library, string wallpaper, IList<LivelyDisplay> displays)
        {
            // Clears earlier results so the same objects can be re-read; otherwise values from a
            // previous read would survive a missing file.
            foreach (var display in displays)
            {
                display.CurrentWallpaperPath = string.Empty;
                display.IsWallpaperActive = false;
                display.WallpaperStateKnown = false;
                display.ThemeId = -1;
                display.CanTarget = false;
            }
            bool trusted = false;
            bool contradiction = false;
            var settings = ReadObject(Path.Combine(settingsRoot, "Settings.json"));
            object selected;
            if (settings != null && settings.TryGetValue("SelectedDisplay", out selected))
                CheckAnchor(selected as Dictionary<string, object>, displays, ref trusted, ref contradiction);

            var layoutPath = Path.Combine(settingsRoot, "WallpaperLayout.json");
            bool complete = false;
            var array = ReadArray(layoutPath);
            // A missing or unreadable layout leaves complete false. An empty array stays complete,
            // meaning every display is known to run nothing.
            if (array != null)
            {
                complete = true;
                var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in array)
                {
                    var shell = item as Dictionary<string, object>;
                    object screenObject;
                    // A malformed entry stops the scan and discards the whole layout rather than
                    // trusting a partial list.
                    if (shell == null || !shell.TryGetValue("LivelyScreen", out screenObject)) { complete = false; break; }
                    var screen = screenObject as Dictionary<string, object>;
                    if (screen == null) { complete = false; break; }
                    // A stale entry is ignored unless it names a connected screen; then that
                    // screen's state is uncertain and the layout counts as incomplete.
                    if (IsStale(screen))
                    {
                        if (MatchDevice(screen, displays) != null) complete = false;
                        continue;
                    }
                    var display = MatchDevice(screen, displays);
                    if (display == null) continue;
                    // Two entries for one device (case-insensitive) make the layout both
                    // incomplete and contradictory.
                    if (!matched.Add(display.DeviceName)) { complete = false; contradiction = true; break; }
                    CheckAnchor(screen, displays, ref trusted, ref contradiction);
                    object path;
                    if (!shell.TryGetValue("LivelyInfoPath", out path) || string.IsNullOrWhiteSpace(Convert.ToString(path))) { complete = false; break; }
                    display.CurrentWallpaperPath = Convert.ToString(path);
                    if (wallpaper != null && SamePath(Convert.ToString(path), wallpaper)) display.IsWallpaperActive = true;
                }
            }
            foreach (var display in displays)
            {
                // Set after the loop so that one late contradiction also revokes targeting for
                // displays handled earlier.
                display.CanTarget = trusted && !contradiction;
                display.WallpaperStateKnown = complete;
                if (!complete) { display.IsWallpaperActive = false; display.CurrentWallpaperPath = string.Empty; }
                if (complete && display.IsWallpaperActive && wallpaper != null) display.ThemeId = ReadTheme(library, wallpaper, display.Index);
            }
            return displays;
        }

        /// <summary>
        /// Checks one Lively screen entry against the matching connected display. Index must parse
        /// as an integer and IsPrimary as a boolean, and both must equal the display's own values.
        /// For example, Lively reporting Index 2 for the device seeded as Index 1 sets
        /// contradiction. Stale or unmatched entries change nothing.
        /// </summary>
        private static void CheckAnchor(Dictionary<string, object> screen, IList<LivelyDisplay> displays, ref bool trusted, ref bool contradiction)
        {
            if (screen == null || IsStale(screen)) return;
            var display = MatchDevice(screen, displays);
            if (display == null) return;
            object index, primary;
            int parsedIndex;
            bool parsedPrimary;
            if (!screen.TryGetValue("Index", out index) || !int.TryParse(Convert.ToString(index, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedIndex) || !screen.TryGetValue("IsPrimary", out primary) || !bool.TryParse(Convert.ToString(primary), out parsedPrimary) || parsedIndex != display.Index || parsedPrimary != display.IsPrimary)
            { contradiction = true; return; }
            object name;
            if (screen.TryGetValue("DisplayName", out name) && !string.IsNullOrWhiteSpace(Convert.ToString(name))) display.DisplayName = Convert.ToString(name);
            trusted = true;
        }

        /// <summary>
        /// Case-insensitive lookup by DeviceName; a missing, blank or unknown name gives null.
        /// </summary>
        private static LivelyDisplay MatchDevice(Dictionary<string, object> screen, IList<LivelyDisplay> displays)
        {
            object deviceObject;
            if (!screen.TryGetValue("DeviceName", out deviceObject)) return null;
            var device = Convert.ToString(deviceObject);
            if (string.IsNullOrWhiteSpace(device)) return null;
            foreach (var display in displays) if (string.Equals(display.DeviceName, device, StringComparison.OrdinalIgnoreCase)) return display;
            return null;
        }

        private static bool IsStale(Dictionary<string, object> screen)
        {
            object stale;
            bool result;
            return screen.TryGetValue("isStale", out stale) && bool.TryParse(Convert.ToString(stale), out result) && result;
        }

        /// <summary>
        /// Reads library\SaveData\wpdata\&lt;wallpaper folder
        /// name&gt;\&lt;index&gt;\LivelyProperties.json. Returns wallpaperTheme.value if it is an
        /// integer in 0..4, otherwise -1, including on any read failure.
        /// </summary>
        private static int ReadTheme(string library, string wallpaper, int index)
        {
            try
            {
                var properties = Path.Combine(library, "SaveData", "wpdata", Path.GetFileName(wallpaper), index.ToString(CultureInfo.InvariantCulture), "LivelyProperties.json");
                var root = ReadObject(properties);
                object theme;
                if (root == null || !root.TryGetValue("wallpaperTheme", out theme)) return -1;
                var setting = theme as Dictionary<string, object>;
                object value;
                int parsed;
                return setting != null && setting.TryGetValue("value", out value) && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed >= 0 && parsed <= 4 ? parsed : -1;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Compares absolute forms case-insensitively with trailing backslashes removed, so C:\W\
        /// matches c:\w; null or invalid paths give false.
        /// </summary>
        internal static bool SamePath(string left, string right)
        {
            try { return string.Equals(Path.GetFullPath(left).TrimEnd('\\'), Path.GetFullPath(right).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        private static Dictionary<string, object> ReadObject(string path)
        {
            try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8)); }
            catch { return null; }
        }

        /// <summary>
        /// A non-empty JSON object root also enumerates, but its items are not dictionaries, so
        /// ReadWithDisplays marks the layout incomplete.
        /// </summary>
        private static IEnumerable ReadArray(string path)
        {
            try { return new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as IEnumerable; }
            catch { return null; }
        }
    }
}
