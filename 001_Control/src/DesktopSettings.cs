/*
 * Builds the settings object for the control panel and keeps it within fixed ranges. Load reads
 * the local JSON file when it exists and falls back to an import from Lively's saved wallpaper
 * properties or to built-in defaults when it does not. For older files that lack some keys, it
 * fills those keys from the import or from defaults, decides which weather city to keep, and
 * clamps every value through Normalize. SaveToPath normalizes again and then writes the JSON
 * through a temporary file, so a save never leaves a half-written settings file in place.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace ShallowSeaControl
{
    /// <summary>
    /// Property names are also the JSON keys that JavaScriptSerializer writes and reads. Renaming
    /// one stops older files from loading that value and breaks the ContainsKey checks in Load and
    /// in the migration helpers, which look up these exact names.
    /// </summary>
    internal sealed class DesktopSettings
    {
        public int FishCount { get; set; }
        public double FishSpeed { get; set; }
        public int FrameRateMode { get; set; }
        public bool Species0Enabled { get; set; }
        public bool Species1Enabled { get; set; }
        public bool Species2Enabled { get; set; }
        public bool Species3Enabled { get; set; }
        public bool Species4Enabled { get; set; }
        public bool Species5Enabled { get; set; }
        public bool Species6Enabled { get; set; }
        public bool Species7Enabled { get; set; }
        public bool Species8Enabled { get; set; }
        public bool Species9Enabled { get; set; }
        public double Species0Speed { get; set; }
        public double Species1Speed { get; set; }
        public double Species2Speed { get; set; }
        public double Species3Speed { get; set; }
        public double Species4Speed { get; set; }
        public double Species5Speed { get; set; }
        public double Species6Speed { get; set; }
        public double Species7Speed { get; set; }
        public double Species8Speed { get; set; }
        public double Species9Speed { get; set; }
        public int WallpaperTheme { get; set; }
        /// <summary>
        /// Normalize keeps this in -1..8. The Lively import sets it to -1 whenever the source
        /// weather mode is not one of 0, 1 or 5.
        /// </summary>
        public int WaveMode { get; set; }
        /// <summary>
        /// Normalize always sets this to 2, after mapping a WaveMode of 2 stored under an older
        /// version to 0. A file saved with version 2 therefore skips that remapping on later loads.
        /// </summary>
        public int WeatherModesVersion { get; set; }
        public double SeaWaveStrength { get; set; }
        /// <summary>
        /// Holds a Lively weather mode that could not become WaveMode. Normalize keeps it in 0..8
        /// and uses -1 for none.
        /// </summary>
        public int PreservedWeatherMode { get; set; }
        public string WeatherCityQuery { get; set; }
        /// <summary>
        /// Load uses these two flags, together with the presence of a Lively import, to choose
        /// which city query survives.
        /// </summary>
        public bool WeatherCityUserSaved { get; set; }
        public bool WeatherCitySyncPending { get; set; }
        public bool WeatherCardVisible { get; set; }
        public bool TaskbarTransparencyEnabled { get; set; }

        /// <summary>
        /// Every value here already lies inside Normalize's ranges. Only species 0–2 start enabled,
        /// and both city flags stay false.
        /// </summary>
        public static DesktopSettings CreateDefault()
        {
            return new DesktopSettings
            {
                FishCount = 13,
                FishSpeed = 1.5,
                FrameRateMode = 0,
                Species0Enabled = true,
                Species1Enabled = true,
                Species2Enabled = true,
                Species3Enabled = false,
                Species4Enabled = false,
                Species5Enabled = false,
                Species6Enabled = false,
                Species7Enabled = false,
                Species8Enabled = false,
                Species9Enabled = false,
                Species0Speed = 1,
                Species1Speed = 1,
                Species2Speed = 1,
                Species3Speed = 1,
                Species4Speed = 1,
                Species5Speed = 1,
                Species6Speed = 1,
                Species7Speed = 1,
                Species8Speed = 1,
                Species9Speed = 1,
                WallpaperTheme = 0,
                WaveMode = 0,
                WeatherModesVersion = 2,
                SeaWaveStrength = 1.0,
                PreservedWeatherMode = -1,
                WeatherCityQuery = "三亚",
                WeatherCardVisible = true,
                TaskbarTransparencyEnabled = true
            };
        }

        /// <summary>
        /// Recomputed on each access as a fixed file under the roaming ApplicationData folder. Load
        /// and Save both rely on this one path.
        /// </summary>
        public static string SettingsPath
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(root, "ShallowSeaWallpaper", "control-settings.json");
            }
        }

        /// <summary>
        /// Never throws. Any failure while reading the local file ends in defaults, and a missing
        /// local file ends in the Lively import or, failing that, defaults.
        /// </summary>
        public static DesktopSettings Load()
        {
            if (!File.Exists(SettingsPath))
            {
                // With no local file, the Lively import takes priority. When it returns null (no
                // screen folder or no properties file found), the built-in defaults are used.
                return LoadFromLively() ?? CreateDefault();
            }

            try
            {
                string json = File.ReadAllText(SettingsPath, System.Text.Encoding.UTF8);
                var serializer = new JavaScriptSerializer();
                DesktopSettings loaded = serializer.Deserialize<DesktopSettings>(json);
                // A JSON document of just null deserializes to null here.
                if (loaded == null) return CreateDefault();

                // The JSON is parsed a second time as a dictionary because the typed result cannot
                // tell an absent key from a stored zero or false. Absent properties keep CLR
                // defaults such as 0, false or null, so the migrations and checks below go by key
                // presence instead.
                var fields = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                MigrateSpecies3Defaults(loaded, fields);
                MigrateReefFishDefaults(loaded, fields);
                // The import is read once here and reused both for missing wave keys and for the
                // city choice below.
                DesktopSettings imported = LoadFromLively();
                // Only keys absent from the file are filled. Example: a file with no WaveMode key
                // but a Lively weatherMode of 5 ends with WaveMode 5. Without an import, WaveMode
                // becomes -1 and SeaWaveStrength becomes 1.
                if (fields == null
                    || !fields.ContainsKey("WaveMode")
                    || !fields.ContainsKey("SeaWaveStrength")
                    || !fields.ContainsKey("PreservedWeatherMode"))
                {
                    if (fields == null || !fields.ContainsKey("WaveMode"))
                        loaded.WaveMode = imported != null ? imported.WaveMode : -1;
                    if (fields == null || !fields.ContainsKey("SeaWaveStrength"))
                        loaded.SeaWaveStrength = imported != null ? imported.SeaWaveStrength : 1;
                    if (fields == null || !fields.ContainsKey("PreservedWeatherMode"))
                        loaded.PreservedWeatherMode = imported != null ? imported.PreservedWeatherMode : -1;
                }
                // City precedence: a city saved by the user stays, and a difference from Lively
                // only raises the sync flag. Otherwise Lively's city replaces the local one unless
                // a sync is already pending. Without an import, the default city is used only when
                // the key is absent altogether.
                if (imported != null && loaded.WeatherCityUserSaved)
                {
                    if (!string.Equals(loaded.WeatherCityQuery, imported.WeatherCityQuery, StringComparison.Ordinal))
                        loaded.WeatherCitySyncPending = true;
                }
                else if (imported != null && !loaded.WeatherCitySyncPending)
                {
                    loaded.WeatherCityQuery = imported.WeatherCityQuery;
                }
                else if (fields == null || !fields.ContainsKey("WeatherCityQuery"))
                {
                    loaded.WeatherCityQuery = "三亚";
                }
                // An absent key would otherwise leave the CLR default false and hide the card, so
                // older files take the import's value or true.
                if (fields == null || !fields.ContainsKey("WeatherCardVisible"))
                    loaded.WeatherCardVisible = imported != null ? imported.WeatherCardVisible : true;
                // Same reasoning as above: an absent key would read as false, so it becomes true.
                if (fields == null || !fields.ContainsKey("TaskbarTransparencyEnabled"))
                    loaded.TaskbarTransparencyEnabled = true;
                // Runs last so that values filled from the import or from defaults are also
                // clamped.
                loaded.Normalize();
                return loaded;
            }
            catch
            {
                // Unreadable or malformed JSON, or any other exception, yields plain defaults. The
                // Lively import is not tried on this path.
                return CreateDefault();
            }
        }

        /// <summary>
        /// Returns a fully normalized settings object built from Lively's per-screen properties, or
        /// null when no screen or properties file can be found or any step throws. The screen index
        /// is taken from the first source that yields one: the primary screen in the wallpaper
        /// layout, the selected display in Settings.json, or a sole numerically named folder under
        /// the data root.
        /// </summary>
        private static DesktopSettings LoadFromLively()
        {
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string livelyRoot = Path.Combine(localAppData, "Lively Wallpaper");
                string layoutPath = Path.Combine(livelyRoot, "WallpaperLayout.json");
                var serializer = new JavaScriptSerializer();
                // The layout file is expected to be a JSON array. Anything else makes the cast
                // fail and the layout search is skipped.
                IEnumerable layout = File.Exists(layoutPath)
                    ? serializer.DeserializeObject(File.ReadAllText(layoutPath)) as IEnumerable
                    : null;
                int screenIndex = -1;
                if (layout != null)
                {
                    foreach (object item in layout)
                    {
                        var entry = item as System.Collections.Generic.Dictionary<string, object>;
                        if (entry == null || !entry.ContainsKey("LivelyScreen")) continue;
                        var screen = entry["LivelyScreen"] as System.Collections.Generic.Dictionary<string, object>;
                        if (screen == null || !screen.ContainsKey("IsPrimary")) continue;
                        if (Convert.ToBoolean(screen["IsPrimary"]))
                        {
                            // An entry marked primary but lacking Index throws here, and the outer
                            // catch then returns null.
                            screenIndex = Convert.ToInt32(screen["Index"]);
                            break;
                        }
                    }
                }

                string libraryPath = Path.Combine(livelyRoot, "Library");
                string settingsPath = Path.Combine(livelyRoot, "Settings.json");
                if (File.Exists(settingsPath))
                {
                    var settings = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(
                        File.ReadAllText(settingsPath));
                    if (settings != null && settings.ContainsKey("WallpaperDir"))
                    {
                        string candidate = Convert.ToString(settings["WallpaperDir"]);
                        // A relative WallpaperDir is ignored and the default Library folder under
                        // the Lively root is kept.
                        if (Path.IsPathRooted(candidate)) libraryPath = candidate;
                    }
                    if (screenIndex < 0 && settings != null && settings.ContainsKey("SelectedDisplay"))
                    {
                        var display = settings["SelectedDisplay"] as System.Collections.Generic.Dictionary<string, object>;
                        if (display != null && display.ContainsKey("Index"))
                            screenIndex = Convert.ToInt32(display["Index"]);
                    }
                }

                // Per-screen data for this wallpaper lives in one subfolder of this root per
                // screen index.
                string dataRoot = Path.Combine(libraryPath, "SaveData", "wpdata", "shallow-sea-weather-wallpaper");
                if (screenIndex < 0 && Directory.Exists(dataRoot))
                {
                    string[] screenFolders = Directory.GetDirectories(dataRoot);
                    int folderIndex;
                    // This guess applies only when exactly one screen folder exists and its name
                    // parses as an integer. Example: a single folder named 1 gives index 1.
                    if (screenFolders.Length == 1 && Int32.TryParse(Path.GetFileName(screenFolders[0]), out folderIndex))
                        screenIndex = folderIndex;
                }
                if (screenIndex < 0) return null;

                string propertiesPath = Path.Combine(
                    dataRoot,
                    screenIndex.ToString(),
                    "LivelyProperties.json");
                // When the chosen index has no properties file but only one screen folder exists,
                // that folder is used whatever its name.
                if (!File.Exists(propertiesPath) && Directory.Exists(dataRoot))
                {
                    string[] screenFolders = Directory.GetDirectories(dataRoot);
                    if (screenFolders.Length == 1)
                        propertiesPath = Path.Combine(screenFolders[0], "LivelyProperties.json");
                }
                if (!File.Exists(propertiesPath)) return null;

                var properties = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(
                    File.ReadAllText(propertiesPath));
                // Starting from defaults means any property missing from the file keeps its
                // default value.
                var imported = CreateDefault();
                // The cast truncates, so a stored 12.7 becomes 12. Normalize then clamps the
                // result to 5–20.
                imported.FishCount = (int)ReadNumber(properties, "fishCount", imported.FishCount);
                imported.FishSpeed = ReadNumber(properties, "fishSpeed", imported.FishSpeed);
                imported.FrameRateMode = (int)ReadNumber(properties, "frameRateMode", imported.FrameRateMode);
                imported.Species0Enabled = ReadBoolean(properties, "species0Enabled", imported.Species0Enabled);
                imported.Species1Enabled = ReadBoolean(properties, "species1Enabled", imported.Species1Enabled);
                imported.Species2Enabled = ReadBoolean(properties, "species2Enabled", imported.Species2Enabled);
                imported.Species3Enabled = ReadBoolean(properties, "species3Enabled", imported.Species3Enabled);
                imported.Species4Enabled = ReadBoolean(properties, "species4Enabled", imported.Species4Enabled);
                imported.Species5Enabled = ReadBoolean(properties, "species5Enabled", imported.Species5Enabled);
                imported.Species6Enabled = ReadBoolean(properties, "species6Enabled", imported.Species6Enabled);
                imported.Species7Enabled = ReadBoolean(properties, "species7Enabled", imported.Species7Enabled);
                imported.Species8Enabled = ReadBoolean(properties, "species8Enabled", imported.Species8Enabled);
                imported.Species9Enabled = ReadBoolean(properties, "species9Enabled", imported.Species9Enabled);
                imported.Species0Speed = ReadNumber(properties, "species0Speed", imported.Species0Speed);
                imported.Species1Speed = ReadNumber(properties, "species1Speed", imported.Species1Speed);
                imported.Species2Speed = ReadNumber(properties, "species2Speed", imported.Species2Speed);
                imported.Species3Speed = ReadNumber(properties, "species3Speed", imported.Species3Speed);
                imported.Species4Speed = ReadNumber(properties, "species4Speed", imported.Species4Speed);
                imported.Species5Speed = ReadNumber(properties, "species5Speed", imported.Species5Speed);
                imported.Species6Speed = ReadNumber(properties, "species6Speed", imported.Species6Speed);
                imported.Species7Speed = ReadNumber(properties, "species7Speed", imported.Species7Speed);
                imported.Species8Speed = ReadNumber(properties, "species8Speed", imported.Species8Speed);
                imported.Species9Speed = ReadNumber(properties, "species9Speed", imported.Species9Speed);
                imported.WallpaperTheme = (int)ReadNumber(properties, "wallpaperTheme", imported.WallpaperTheme);
                imported.WeatherCityQuery = ReadString(properties, "cityName", imported.WeatherCityQuery);
                imported.WeatherCardVisible = ReadBoolean(properties, "showWeatherCard", imported.WeatherCardVisible);
                imported.SeaWaveStrength = ReadNumber(properties, "seaWaveStrength", imported.SeaWaveStrength);
                int weatherMode = (int)ReadNumber(properties, "weatherMode", 0);
                // Only modes 0, 1 and 5 map directly to WaveMode. Any other mode is kept aside
                // instead. Example: weatherMode 3 gives WaveMode -1 and PreservedWeatherMode 3,
                // while weatherMode 1 gives WaveMode 1 and PreservedWeatherMode -1.
                imported.WaveMode = weatherMode == 0 || weatherMode == 1 || weatherMode == 5 ? weatherMode : -1;
                imported.PreservedWeatherMode = imported.WaveMode == -1 ? weatherMode : -1;
                imported.Normalize();
                return imported;
            }
            catch
            {
                // Callers treat null as "no import available".
                return null;
            }
        }

        /// <summary>
        /// Uses the invariant culture, so a string such as "1.5" parses the same under any system
        /// locale. A missing entry or a value that cannot be converted returns the fallback.
        /// </summary>
        private static double ReadNumber(
            System.Collections.Generic.Dictionary<string, object> properties,
            string name,
            double fallback)
        {
            object value = ReadEntry(properties, name);
            if (value == null) return fallback;
            try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        /// <summary>
        /// Accepts real booleans, numbers (0 is false, anything else true) and the strings true or
        /// false. Any other value returns the fallback.
        /// </summary>
        private static bool ReadBoolean(
            System.Collections.Generic.Dictionary<string, object> properties,
            string name,
            bool fallback)
        {
            object value = ReadEntry(properties, name);
            if (value == null) return fallback;
            try { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        /// <summary>
        /// Blank or whitespace-only text counts as missing. Other text is returned trimmed.
        /// </summary>
        private static string ReadString(
            System.Collections.Generic.Dictionary<string, object> properties,
            string name,
            string fallback)
        {
            object value = ReadEntry(properties, name);
            string text = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(text) ? fallback : text.Trim();
        }

        /// <summary>
        /// Each Lively property is expected to be an object holding a value key. A bare value, or
        /// an object without that key, yields null, which the typed readers turn into their
        /// fallback. A null properties dictionary throws here, and LoadFromLively's catch handles
        /// that.
        /// </summary>
        private static object ReadEntry(
            System.Collections.Generic.Dictionary<string, object> properties,
            string name)
        {
            object raw;
            if (!properties.TryGetValue(name, out raw)) return null;
            var descriptor = raw as System.Collections.Generic.Dictionary<string, object>;
            return descriptor != null && descriptor.ContainsKey("value") ? descriptor["value"] : null;
        }

        public void Save()
        {
            SaveToPath(SettingsPath);
        }

        /// <summary>
        /// Normalizes in place before serializing, so the caller's object is clamped as a side
        /// effect. The JSON is fully written to a .tmp file next to the target first, and only then
        /// does it take the target's place.
        /// </summary>
        internal void SaveToPath(string path)
        {
            Normalize();
            string directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            string json = new JavaScriptSerializer().Serialize(this);
            string temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, json, System.Text.Encoding.UTF8);
            if (File.Exists(path))
            {
                string backupPath = path + ".bak";
                // File.Replace swaps in the new file and keeps the old one as .bak. That backup is
                // then removed, so only the new file remains.
                File.Replace(temporaryPath, path, backupPath);
                if (File.Exists(backupPath)) File.Delete(backupPath);
            }
            else
            {
                // On the first save there is nothing to replace, so a plain move is used. Move
                // throws if the target appeared in the meantime.
                File.Move(temporaryPath, path);
            }
        }

        /// <summary>
        /// A missing Species3Speed key would otherwise deserialize as 0 and then be clamped to 0.5.
        /// Resetting it to 1.0 gives older files the default speed. A missing Species3Enabled key
        /// is set to false.
        /// </summary>
        internal static void MigrateSpecies3Defaults(
            DesktopSettings value,
            System.Collections.Generic.IDictionary<string, object> fields)
        {
            if (fields == null || !fields.ContainsKey("Species3Enabled"))
                value.Species3Enabled = false;
            if (fields == null || !fields.ContainsKey("Species3Speed"))
                value.Species3Speed = 1.0;
        }

        /// <summary>
        /// Applies the same key-presence rule as the Species3 migration to species 4–9. Each absent
        /// key is set on its own, so a file that has some of these keys keeps them.
        /// </summary>
        internal static void MigrateReefFishDefaults(
            DesktopSettings value,
            System.Collections.Generic.IDictionary<string, object> fields)
        {
            if (fields == null || !fields.ContainsKey("Species4Enabled")) value.Species4Enabled = false;
            if (fields == null || !fields.ContainsKey("Species5Enabled")) value.Species5Enabled = false;
            if (fields == null || !fields.ContainsKey("Species6Enabled")) value.Species6Enabled = false;
            if (fields == null || !fields.ContainsKey("Species7Enabled")) value.Species7Enabled = false;
            if (fields == null || !fields.ContainsKey("Species8Enabled")) value.Species8Enabled = false;
            if (fields == null || !fields.ContainsKey("Species9Enabled")) value.Species9Enabled = false;
            if (fields == null || !fields.ContainsKey("Species4Speed")) value.Species4Speed = 1.0;
            if (fields == null || !fields.ContainsKey("Species5Speed")) value.Species5Speed = 1.0;
            if (fields == null || !fields.ContainsKey("Species6Speed")) value.Species6Speed = 1.0;
            if (fields == null || !fields.ContainsKey("Species7Speed")) value.Species7Speed = 1.0;
            if (fields == null || !fields.ContainsKey("Species8Speed")) value.Species8Speed = 1.0;
            if (fields == null || !fields.ContainsKey("Species9Speed")) value.Species9Speed = 1.0;
        }

        /// <summary>
        /// Every range here must stay in step with the UI sliders and with CreateDefault.
        /// Out-of-range integers snap to a fixed value instead of to the nearest bound, except
        /// FishCount, which is clamped.
        /// </summary>
        private void Normalize()
        {
            WallpaperTheme = WallpaperTheme >= 0 && WallpaperTheme <= 4 ? WallpaperTheme : 0;
            // Must run before the version is raised below. Example: version 1 with WaveMode 2
            // becomes WaveMode 0, while version 2 with WaveMode 2 keeps it.
            if (WeatherModesVersion < 2 && WaveMode == 2) WaveMode = 0;
            WeatherModesVersion = 2;
            WaveMode = WaveMode >= -1 && WaveMode <= 8 ? WaveMode : -1;
            PreservedWeatherMode = PreservedWeatherMode >= 0 && PreservedWeatherMode <= 8
                ? PreservedWeatherMode
                : -1;
            SeaWaveStrength = Clamp(SeaWaveStrength, 0, 2, 1);
            // A blank query falls back to the default city. Otherwise the query is trimmed and cut
            // to at most 100 characters.
            WeatherCityQuery = string.IsNullOrWhiteSpace(WeatherCityQuery)
                ? "三亚"
                : WeatherCityQuery.Trim().Substring(
                    0,
                    Math.Min(100, WeatherCityQuery.Trim().Length));
            // Clamps rather than resets. Example: 25 becomes 20 and 2 becomes 5.
            FishCount = Math.Max(5, Math.Min(20, FishCount));
            FishSpeed = Clamp(FishSpeed, 0.5, 3.0, 1.5);
            FrameRateMode = FrameRateMode >= 0 && FrameRateMode <= 2 ? FrameRateMode : 0;
            Species0Speed = Clamp(Species0Speed, 0.5, 2.0, 1.0);
            Species1Speed = Clamp(Species1Speed, 0.5, 2.0, 1.0);
            Species2Speed = Clamp(Species2Speed, 0.5, 2.0, 1.0);
            Species3Speed = Clamp(Species3Speed, 0.5, 2.0, 1.0);
            Species4Speed = Clamp(Species4Speed, 0.5, 2.0, 1.0);
            Species5Speed = Clamp(Species5Speed, 0.5, 2.0, 1.0);
            Species6Speed = Clamp(Species6Speed, 0.5, 2.0, 1.0);
            Species7Speed = Clamp(Species7Speed, 0.5, 2.0, 1.0);
            Species8Speed = Clamp(Species8Speed, 0.5, 2.0, 1.0);
            Species9Speed = Clamp(Species9Speed, 0.5, 2.0, 1.0);
        }

        /// <summary>
        /// NaN and infinities, which Math.Min and Math.Max would not handle as out-of-range
        /// numbers, return the fallback. Everything else is clamped. Example: Clamp(4.0, 0.5, 3.0,
        /// 1.5) gives 3.0.
        /// </summary>
        private static double Clamp(double value, double minimum, double maximum, double fallback)
        {
            if (Double.IsNaN(value) || Double.IsInfinity(value)) return fallback;
            return Math.Max(minimum, Math.Min(maximum, value));
        }
    }
}
