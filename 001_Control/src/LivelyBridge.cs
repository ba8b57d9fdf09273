/*
 * Drives an external Lively wallpaper process from a control panel. It finds the executable and
 * the settings folder under local application data, and reads display and wallpaper state from
 * Lively's JSON files. It changes wallpapers and their properties by launching the executable with
 * command verbs such as setwp, closewp and setprop. A typical operation checks that Lively is
 * installed and running, resolves a monitor by its Lively index, requires the per-monitor
 * arrangement, sends commands, then polls state files every 250 ms until the change is seen or a
 * retry budget runs out. The only instance state is the executable path and settings root, fixed
 * at construction, so every lookup re-reads disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ShallowSeaControl
{
    /// <summary>
    /// Outcomes are returned as a BridgeResult carrying a success flag and a user-facing message.
    /// </summary>
    internal sealed class LivelyBridge
    {
        /// <summary>
        /// Retry budget shared by the verify and file-wait loops. 60 attempts at 250 ms allow about
        /// 15 seconds before a step is reported as unconfirmed.
        /// </summary>
        private const int MonitorVerifyAttempts = 60;
        private const int MonitorVerifyDelayMs = 250;

        /// <summary>
        /// Null when no candidate path exists; IsInstalled keys off this value, and RunCommand and
        /// EnsureRunning launch it.
        /// </summary>
        private readonly string executable;
        /// <summary>
        /// Folder holding Settings.json and WallpaperLayout.json; also the fallback parent of the
        /// Library folder.
        /// </summary>
        private readonly string settingsRoot;

        public LivelyBridge()
        {
            settingsRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lively Wallpaper");
            // Probed once per instance, so an installation made after construction is not seen by
            // this object.
            executable = FindExecutable();
        }

        public bool IsInstalled { get { return executable != null; } }
        /// <summary>
        /// Matches by process name only and is re-evaluated on every access, so repeated checks in
        /// one operation can differ.
        /// </summary>
        public bool IsRunning { get { return Process.GetProcessesByName("Lively").Length > 0; } }
        /// <summary>
        /// Recomputed on each access by scanning the library, which is why operations copy it into
        /// a local once and reuse that value throughout.
        /// </summary>
        public string WallpaperDirectory { get { return FindWallpaperDirectory(); } }
        internal string ExecutablePath { get { return executable; } }
        internal string SettingsDirectory { get { return settingsRoot; } }

        public IList<LivelyDisplay> GetWallpaperDisplays()
        {
            // Builds a fresh snapshot on every call from the settings root, library folder,
            // wallpaper folder and the current Windows screens. The verify loops depend on this to
            // see changes made by a command.
            return LivelyDisplayCatalog.Read(
                settingsRoot,
                ReadLibraryDirectory(),
                WallpaperDirectory,
                System.Windows.Forms.Screen.AllScreens);
        }

        public string StatusText
        {
            get
            {
                // The checks run in order: installed, running, wallpaper imported. Only then are
                // displays inspected, so each message names the first missing prerequisite.
                if (!IsInstalled) return "壁纸运行组件未安装";
                if (!IsRunning) return "壁纸运行组件尚未运行";
                if (WallpaperDirectory == null) return "浅海壁纸尚未导入";
                bool primaryActive = false;
                bool secondaryActive = false;
                foreach (LivelyDisplay display in GetWallpaperDisplays())
                {
                    // Displays that cannot be targeted or whose state is unknown are skipped
                    // rather than failing the status, so they never count as active.
                    if (!display.CanTarget || !display.WallpaperStateKnown || !display.IsWallpaperActive)
                        continue;
                    if (display.IsPrimary) primaryActive = true; else secondaryActive = true;
                }
                // Priority is both screens, then primary only, then secondary only. With no
                // qualifying display, the installed-but-idle message is returned.
                if (primaryActive && secondaryActive) return "浅海壁纸正在主屏与副屏运行";
                if (primaryActive) return "浅海壁纸正在主屏幕运行";
                if (secondaryActive) return "浅海壁纸正在副屏幕运行";
                return "浅海壁纸已安装，尚未启用";
            }
        }

        public BridgeResult ActivateWallpaper()
        {
            // Resolves the primary display through the catalog and delegates by its Lively index.
            // The delegate re-resolves the index and applies every check.
            LivelyDisplay primary = FindPrimaryDisplay();
            if (primary != null) return ActivateWallpaperOnDisplay(primary.Index);
            return new BridgeResult(false, "无法识别主屏幕。");
        }

        public BridgeResult ActivateWallpaperOnDisplay(int monitorIndex)
        {
            if (!IsInstalled) return new BridgeResult(false, "壁纸运行组件未安装。");
            string directory = WallpaperDirectory;
            if (directory == null) return new BridgeResult(false, "浅海壁纸尚未添加到壁纸库。");
            // A stopped Lively process is launched here before the target lookup. A launch failure
            // or timeout result is returned unchanged.
            BridgeResult start = EnsureRunning();
            if (!start.Success) return start;
            LivelyDisplay target = FindTargetDisplay(monitorIndex);
            if (target == null) return new BridgeResult(false, "无法安全识别目标显示器，请重新打开控制面板。");
            if (!IsPerMonitorArrangement()) return new BridgeResult(false, "请先在 Lively 中选择每屏独立布局。");
            // Returns success without sending a command when the display already shows the
            // wallpaper, so repeated calls are harmless.
            if (target.IsWallpaperActive && target.WallpaperStateKnown) return new BridgeResult(true, "浅海壁纸已在目标显示器运行。");
            // Example for monitor 2: setwp --file "<library>\wallpapers\<folder>" --monitor 2,
            // with the path escaped by Quote.
            BridgeResult result = RunCommand("setwp --file " + Quote(directory) + " --monitor " +
                monitorIndex.ToString(CultureInfo.InvariantCulture));
            if (!result.Success) return result;
            for (int i = 0; i < MonitorVerifyAttempts; i++)
            {
                LivelyDisplay updated = FindTargetDisplay(monitorIndex);
                // Success also requires the device name captured before the command. If another
                // monitor moves into this index during the wait, it is not taken as confirmation.
                if (updated != null && updated.WallpaperStateKnown && updated.IsWallpaperActive &&
                    String.Equals(updated.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase))
                    return new BridgeResult(true, "浅海壁纸已在目标显示器启用。");
                Thread.Sleep(MonitorVerifyDelayMs);
            }
            // Reached after about 15 seconds without an active, known state on the same device.
            return new BridgeResult(false, "尚未确认目标显示器已启用浅海壁纸。");
        }

        public BridgeResult RestoreWallpaperOnDisplay(int monitorIndex, string previousPath)
        {
            // Null means no record of the earlier wallpaper. An empty string means the display had
            // none, and restoring then closes the wallpaper instead of setting one.
            if (previousPath == null) return new BridgeResult(false, "缺少原壁纸记录，无法安全恢复。");
            if (!IsInstalled || !IsRunning) return new BridgeResult(false, "壁纸运行组件尚未运行，无法恢复原壁纸。");
            if (!IsPerMonitorArrangement()) return new BridgeResult(false, "当前壁纸不是每屏独立模式，无法安全恢复原壁纸。");
            LivelyDisplay target = FindTargetDisplay(monitorIndex);
            if (target == null || !target.WallpaperStateKnown) return new BridgeResult(false, "无法确认目标显示器状态，未更改壁纸。");
            // Checked before anything else is changed, so a display already back on its earlier
            // wallpaper (including none, via empty path matching) succeeds without a command.
            if (SameWallpaperPath(target.CurrentWallpaperPath, previousPath))
                return new BridgeResult(true, "目标显示器已恢复原壁纸。");
            string expected = WallpaperDirectory;
            // Restores only while the display still shows this package. A wallpaper the user
            // picked since then is left alone.
            if (expected == null || !SameWallpaperPath(target.CurrentWallpaperPath, expected))
                return new BridgeResult(false, "目标显示器的壁纸已变化，未覆盖当前壁纸。");
            // A non-empty earlier path must be an absolute, existing folder that still contains
            // LivelyInfo.json before it is passed to setwp.
            if (previousPath.Length > 0 && (!Path.IsPathRooted(previousPath) ||
                !Directory.Exists(previousPath) ||
                !File.Exists(Path.Combine(previousPath, "LivelyInfo.json"))))
                return new BridgeResult(false, "原壁纸文件已不可用，无法恢复。");

            string monitor = monitorIndex.ToString(CultureInfo.InvariantCulture);
            // Empty earlier path leads to closewp on the monitor; otherwise setwp points the
            // monitor back at the earlier folder.
            BridgeResult result = previousPath.Length == 0
                ? RunCommand("closewp --monitor " + monitor)
                : RunCommand("setwp --file " + Quote(previousPath) + " --monitor " + monitor);
            if (!result.Success) return result;
            for (int i = 0; i < MonitorVerifyAttempts; i++)
            {
                LivelyDisplay updated = FindTargetDisplay(monitorIndex);
                // Unlike the activate loop, a vanished display or a different device at this index
                // stops polling at once with a failure.
                if (updated == null || !String.Equals(updated.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase))
                    return new BridgeResult(false, "显示器已变化，无法确认原壁纸是否恢复。");
                if (updated.WallpaperStateKnown && SameWallpaperPath(updated.CurrentWallpaperPath, previousPath))
                    return new BridgeResult(true, "目标显示器已恢复原壁纸。");
                Thread.Sleep(MonitorVerifyDelayMs);
            }
            return new BridgeResult(false, "恢复命令已发送，但尚未确认原壁纸已恢复。");
        }

        /// <summary>
        /// Null and empty both mean no wallpaper and are equal to each other. For example, (null,
        /// "") gives true and (null, "C:\w") gives false. Two non-empty paths are compared by
        /// LivelyDisplayCatalog.SamePath.
        /// </summary>
        private static bool SameWallpaperPath(string left, string right)
        {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
                return string.IsNullOrEmpty(left) && string.IsNullOrEmpty(right);
            return LivelyDisplayCatalog.SamePath(left, right);
        }

        /// <summary>
        /// Pushes every fish setting to each display currently showing this wallpaper. It collects
        /// targets, builds the property set once, prepares each display's properties file, then
        /// sends one setprop per property.
        /// </summary>
        public BridgeResult ApplyFishSettings(DesktopSettings settings)
        {
            if (!IsInstalled) return new BridgeResult(false, "壁纸运行组件未安装。");
            if (!IsRunning) return new BridgeResult(false, "壁纸运行组件尚未运行，请先启用壁纸。");
            if (!IsPerMonitorArrangement()) return new BridgeResult(false, "请先在 Lively 中选择每屏独立布局。");
            string directory = WallpaperDirectory;
            if (directory == null) return new BridgeResult(false, "浅海壁纸尚未添加到壁纸库。");

            List<LivelyDisplay> activeDisplays = new List<LivelyDisplay>();
            foreach (LivelyDisplay display in GetWallpaperDisplays())
            {
                // Any display with unknown state aborts before any command is sent, even if that
                // display is inactive.
                if (!display.WallpaperStateKnown)
                    return new BridgeResult(false, "无法确认显示器壁纸状态，请重试。");
                if (!display.IsWallpaperActive) continue;
                // An active display that cannot be targeted also aborts, because its settings
                // could not be delivered to it by index.
                if (!display.CanTarget)
                    return new BridgeResult(false, "无法安全识别目标显示器，请重新打开控制面板。");
                activeDisplays.Add(display);
            }
            if (activeDisplays.Count == 0)
                return new BridgeResult(false, "请先在显示器上启用浅海壁纸。");

            // Holds 23 entries: count, speed and frame-rate mode, plus enabled flags and speeds
            // for species 0 through 9. Numbers use the invariant culture, so a speed of 1.5 is
            // sent as "1.5", and flags use lowercase true/false.
            Dictionary<string, string> properties = new Dictionary<string, string>();
            properties["fishCount"] = settings.FishCount.ToString(CultureInfo.InvariantCulture);
            properties["fishSpeed"] = settings.FishSpeed.ToString(CultureInfo.InvariantCulture);
            properties["frameRateMode"] = settings.FrameRateMode.ToString(CultureInfo.InvariantCulture);
            properties["species0Enabled"] = BooleanText(settings.Species0Enabled);
            properties["species1Enabled"] = BooleanText(settings.Species1Enabled);
            properties["species2Enabled"] = BooleanText(settings.Species2Enabled);
            properties["species3Enabled"] = BooleanText(settings.Species3Enabled);
            properties["species4Enabled"] = BooleanText(settings.Species4Enabled);
            properties["species5Enabled"] = BooleanText(settings.Species5Enabled);
            properties["species6Enabled"] = BooleanText(settings.Species6Enabled);
            properties["species7Enabled"] = BooleanText(settings.Species7Enabled);
            properties["species8Enabled"] = BooleanText(settings.Species8Enabled);
            properties["species9Enabled"] = BooleanText(settings.Species9Enabled);
            properties["species0Speed"] = settings.Species0Speed.ToString(CultureInfo.InvariantCulture);
            properties["species1Speed"] = settings.Species1Speed.ToString(CultureInfo.InvariantCulture);
            properties["species2Speed"] = settings.Species2Speed.ToString(CultureInfo.InvariantCulture);
            properties["species3Speed"] = settings.Species3Speed.ToString(CultureInfo.InvariantCulture);
            properties["species4Speed"] = settings.Species4Speed.ToString(CultureInfo.InvariantCulture);
            properties["species5Speed"] = settings.Species5Speed.ToString(CultureInfo.InvariantCulture);
            properties["species6Speed"] = settings.Species6Speed.ToString(CultureInfo.InvariantCulture);
            properties["species7Speed"] = settings.Species7Speed.ToString(CultureInfo.InvariantCulture);
            properties["species8Speed"] = settings.Species8Speed.ToString(CultureInfo.InvariantCulture);
            properties["species9Speed"] = settings.Species9Speed.ToString(CultureInfo.InvariantCulture);

            foreach (LivelyDisplay activeDisplay in activeDisplays)
            {
                // Each display is re-resolved and its device name compared with the earlier
                // snapshot, because several seconds of commands may pass between displays.
                LivelyDisplay target = FindTargetDisplay(activeDisplay.Index);
                if (target == null || !target.WallpaperStateKnown ||
                    !target.IsWallpaperActive ||
                    !String.Equals(target.DeviceName, activeDisplay.DeviceName, StringComparison.OrdinalIgnoreCase))
                    return new BridgeResult(false, "显示器已变化，请重试。");

                // Per-monitor user file: <library>\SaveData\wpdata\<wallpaper folder
                // name>\<index>\LivelyProperties.json. For index 2 the path ends in
                // \2\LivelyProperties.json.
                string userProperties = Path.Combine(ReadLibraryDirectory(), "SaveData", "wpdata",
                    Path.GetFileName(directory), activeDisplay.Index.ToString(CultureInfo.InvariantCulture),
                    "LivelyProperties.json");
                try
                {
                    // Waits up to about 15 seconds for the file to appear. The loop ends without
                    // error if it never does, leaving the next calls to deal with the path.
                    for (int attempt = 0; attempt < MonitorVerifyAttempts && !File.Exists(userProperties); attempt++)
                        Thread.Sleep(MonitorVerifyDelayMs);
                    string packageProperties = Path.Combine(directory, "LivelyProperties.json");
                    // The three preparation calls each receive the per-monitor file and the
                    // package's own LivelyProperties.json. They run before any setprop for this
                    // display, and any exception aborts the whole operation with its message.
                    LivelyPropertyCopy.EnsureSpecies3Properties(userProperties, packageProperties);
                    LivelyPropertyCopy.EnsureReefFishProperties(userProperties, packageProperties);
                    LivelyPropertyCopy.EnsureFrameRateProperty(userProperties, packageProperties);
                }
                catch (Exception ex)
                {
                    return new BridgeResult(false, "无法补全鱼种属性：" + ex.Message);
                }
                // One Lively process is launched per property, so 23 launches per display. The
                // first failure returns at once, and displays already handled keep the values they
                // received.
                foreach (KeyValuePair<string, string> pair in properties)
                {
                    BridgeResult result = RunCommand("setprop --monitor " +
                        activeDisplay.Index.ToString(CultureInfo.InvariantCulture) +
                        " --property " + Quote(pair.Key + "=" + pair.Value));
                    if (!result.Success) return result;
                }
            }
            // Success here means every command exited with code 0; the values are not read back.
            return new BridgeResult(true, "鱼群设置已发送到运行中的浅海壁纸。");
        }

        public BridgeResult ApplyWallpaperTheme(int themeId)
        {
            // Same primary-then-delegate pattern as ActivateWallpaper.
            LivelyDisplay primary = FindPrimaryDisplay();
            if (primary != null) return ApplyWallpaperTheme(themeId, primary.Index);
            return new BridgeResult(false, "无法识别主屏幕。");
        }

        public BridgeResult ApplyWallpaperTheme(int themeId, int monitorIndex)
        {
            // Theme ids 0 through 4 are accepted; anything else fails before Lively is touched.
            if (themeId < 0 || themeId > 4) return new BridgeResult(false, "未知的壁纸主题。");
            if (!IsInstalled) return new BridgeResult(false, "壁纸运行组件未安装。");
            if (!IsRunning) return new BridgeResult(false, "壁纸运行组件尚未运行，请先启用壁纸。");
            LivelyDisplay target = FindTargetDisplay(monitorIndex);
            if (target == null) return new BridgeResult(false, "无法安全识别目标显示器，请重新打开控制面板。");
            if (!IsPerMonitorArrangement()) return new BridgeResult(false, "请先在 Lively 中选择每屏独立布局。");
            // Waits up to about 15 seconds for the target to become active, re-resolving it each
            // round. A target that disappears ends the call, since the index may now mean another
            // screen.
            for (int i = 0; i < MonitorVerifyAttempts && !target.IsWallpaperActive; i++)
            {
                Thread.Sleep(MonitorVerifyDelayMs);
                target = FindTargetDisplay(monitorIndex);
                if (target == null)
                    return new BridgeResult(false, "目标显示器已变化，请重试。");
            }
            // The wait loop tests activity only, so known state is checked here after it ends.
            if (!target.WallpaperStateKnown || !target.IsWallpaperActive)
                return new BridgeResult(false, "请先在目标显示器启用浅海壁纸。");
            BridgeResult result = RunCommand("setprop --monitor " + monitorIndex.ToString(CultureInfo.InvariantCulture) +
                " --property " + Quote("wallpaperTheme=" + themeId.ToString(CultureInfo.InvariantCulture)));
            if (!result.Success) return result;
            for (int i = 0; i < MonitorVerifyAttempts; i++)
            {
                LivelyDisplay updated = FindTargetDisplay(monitorIndex);
                if (updated == null || !String.Equals(updated.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase))
                    return new BridgeResult(false, "目标显示器已变化，请重试。");
                // Confirmation reads ThemeId through the catalog, which reflects what Lively
                // saved. Device names are compared against the last target seen before the
                // command.
                if (updated.IsWallpaperActive && updated.ThemeId == themeId)
                    return new BridgeResult(true, "壁纸主题已同步到目标显示器。");
                Thread.Sleep(MonitorVerifyDelayMs);
            }
            return new BridgeResult(false, "壁纸运行组件未保存目标显示器的主题，请重试。");
        }

        public BridgeResult ApplyLicenseLease(string lease)
        {
            // Same primary-then-delegate pattern as ActivateWallpaper.
            LivelyDisplay primary = FindPrimaryDisplay();
            if (primary != null) return ApplyLicenseLease(lease, primary.Index);
            return new BridgeResult(false, "无法识别主屏幕。");
        }

        public BridgeResult ApplyLicenseLease(string lease, int monitorIndex)
        {
            // The lease must be at most 8192 characters from letters, digits, dot, underscore and
            // hyphen, so it holds no quote or space that would change the command line. An empty
            // lease passes these checks.
            if (lease == null || lease.Length > 8192 ||
                Regex.IsMatch(lease, "[^A-Za-z0-9._-]"))
                return new BridgeResult(false, "授权数据无效。");
            if (!IsInstalled || !IsRunning)
                return new BridgeResult(false, "壁纸运行组件尚未运行，请先启用壁纸。");
            LivelyDisplay target = FindTargetDisplay(monitorIndex);
            if (target == null) return new BridgeResult(false, "无法安全识别目标显示器，请重新打开控制面板。");
            if (!IsPerMonitorArrangement()) return new BridgeResult(false, "请先在 Lively 中选择每屏独立布局。");
            if (!target.WallpaperStateKnown || !target.IsWallpaperActive)
                return new BridgeResult(false, "请先在目标显示器启用浅海壁纸。");
            string directory = WallpaperDirectory;
            // Same per-monitor file layout as ApplyFishSettings, keyed by this monitor's index.
            string userProperties = Path.Combine(ReadLibraryDirectory(), "SaveData", "wpdata",
                Path.GetFileName(directory), monitorIndex.ToString(CultureInfo.InvariantCulture), "LivelyProperties.json");
            try
            {
                // The running Lively instance may create this file
                // after the previous listing, so wait briefly for it.
                for (int attempt = 0; attempt < MonitorVerifyAttempts && !File.Exists(userProperties); attempt++)
                    Thread.Sleep(MonitorVerifyDelayMs);
                // Prepares the lease property in the per-monitor file from the package file before
                // setprop runs. Any exception, including from the wait, fails the call with its
                // message.
                LivelyPropertyCopy.EnsureLeaseProperty(userProperties,
                    Path.Combine(directory, "LivelyProperties.json"));
            }
            catch (Exception ex)
            {
                return new BridgeResult(false, "无法修复壁纸授权属性：" + ex.Message);
            }
            BridgeResult result = RunCommand("setprop --monitor " + monitorIndex.ToString(CultureInfo.InvariantCulture) +
                " --property " + Quote("licenseLease=" + lease));
            if (!result.Success) return result;
            for (int i = 0; i < MonitorVerifyAttempts; i++)
            {
                // Confirmation reads the per-monitor file directly through HasLeaseValue instead
                // of the display catalog.
                if (LivelyPropertyCopy.HasLeaseValue(userProperties, lease))
                    return new BridgeResult(true, "主题授权已同步到目标显示器。");
                Thread.Sleep(MonitorVerifyDelayMs);
            }
            return new BridgeResult(false, "壁纸运行组件未保存主题授权，请重试。");
        }

        public BridgeResult ApplyWaveSettings(DesktopSettings settings, bool applyMode)
        {
            // WaveMode -1 through 8 is accepted, with -1 meaning keep the current weather mode.
            // Strength must be a finite number from 0.0 to 2.0; NaN and infinity are rejected
            // explicitly.
            if (settings == null || settings.WaveMode < -1 || settings.WaveMode > 8 ||
                Double.IsNaN(settings.SeaWaveStrength) || Double.IsInfinity(settings.SeaWaveStrength) ||
                settings.SeaWaveStrength < 0.0 || settings.SeaWaveStrength > 2.0)
                return new BridgeResult(false, "海浪设置无效。");
            if (!IsInstalled) return new BridgeResult(false, "壁纸运行组件未安装。");
            if (!IsRunning) return new BridgeResult(false, "壁纸运行组件尚未运行，请先启用壁纸。");
            int monitorIndex;
            // Uses the raw layout reader, so the monitor index comes straight from the primary
            // entry in WallpaperLayout.json rather than from the display catalog.
            if (ReadPrimaryWallpaperState(out monitorIndex) != PrimaryWallpaperState.Active)
                return new BridgeResult(false, "请先在主屏幕启用浅海壁纸。");
            if (!IsPerMonitorArrangement())
                return new BridgeResult(false, "当前壁纸不是每屏独立模式，无法只修改主屏幕海浪。");

            string suffix = " --monitor " + monitorIndex.ToString(CultureInfo.InvariantCulture);
            // Invariant culture keeps the decimal point, so 0.75 is sent as "0.75" on any system
            // locale.
            string strength = settings.SeaWaveStrength.ToString(CultureInfo.InvariantCulture);

            // Strength and weather-card visibility are always sent, in that order. The first
            // failing command stops the rest, and nothing is read back.
            BridgeResult result = RunCommand("setprop" + suffix + " --property " +
                Quote("seaWaveStrength=" + strength));
            if (!result.Success) return result;
            result = RunCommand("setprop" + suffix + " --property " +
                Quote("showWeatherCard=" + BooleanText(settings.WeatherCardVisible)));
            if (!result.Success) return result;

            // With applyMode false or WaveMode -1, the existing weatherMode property is not
            // touched.
            if (!applyMode || settings.WaveMode == -1)
                return new BridgeResult(true, "海浪强度已同步到主屏幕，原天气模式已保留。");

            int mode = settings.WaveMode;
            result = RunCommand("setprop" + suffix + " --property " +
                Quote("weatherMode=" + mode.ToString(CultureInfo.InvariantCulture)));
            if (!result.Success) return result;
            return new BridgeResult(true, "海浪设置已同步到主屏幕。");
        }

        public BridgeResult DeactivateWallpaper()
        {
            // With Lively not running there is nothing to close, so this counts as success.
            if (!IsRunning)
                return new BridgeResult(true, "浅海壁纸已关闭。");
            int monitorIndex;
            PrimaryWallpaperState initialState = ReadPrimaryWallpaperState(out monitorIndex);
            // Unknown covers a missing or malformed layout file. It fails instead of guessing,
            // while Inactive means nothing of this package runs on the primary screen.
            if (initialState == PrimaryWallpaperState.Unknown)
                return new BridgeResult(false, "无法确认主屏幕壁纸状态，请稍后重试。");
            if (initialState == PrimaryWallpaperState.Inactive)
                return new BridgeResult(true, "主屏幕未运行浅海壁纸。");
            // closewp takes a monitor index, so the arrangement must be per-monitor for the
            // command to close only one screen.
            if (!IsPerMonitorArrangement())
                return new BridgeResult(false, "当前壁纸不是每屏独立模式，无法安全地只关闭浅海壁纸。");

            BridgeResult result = RunCommand("closewp --monitor " +
                monitorIndex.ToString(CultureInfo.InvariantCulture));
            if (!result.Success) return result;
            // Shorter budget than elsewhere: 12 polls at 250 ms, about 3 seconds. Unknown or
            // Active during polling simply keeps waiting.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                PrimaryWallpaperState state = ReadPrimaryWallpaperState(out monitorIndex);
                if (state == PrimaryWallpaperState.Inactive)
                    return new BridgeResult(true, "浅海壁纸已从主屏幕关闭。");
                Thread.Sleep(MonitorVerifyDelayMs);
            }
            return new BridgeResult(false, "尚未确认浅海壁纸已关闭。");
        }

        public bool IsWallpaperActiveOnPrimary()
        {
            int monitorIndex;
            // An Unknown state is reported as not active.
            return ReadPrimaryWallpaperState(out monitorIndex) == PrimaryWallpaperState.Active;
        }

        /// <summary>
        /// Returns the first display flagged primary in catalog order, without the CanTarget check;
        /// callers that use its index re-check it through FindTargetDisplay.
        /// </summary>
        private LivelyDisplay FindPrimaryDisplay()
        {
            foreach (LivelyDisplay display in GetWallpaperDisplays())
                if (display.IsPrimary) return display;
            return null;
        }

        private LivelyDisplay FindTargetDisplay(int monitorIndex)
        {
            // Lively indices start at 1, so zero and negative values never match. A display must
            // also be targetable, and the first match in catalog order wins.
            if (monitorIndex < 1) return null;
            foreach (LivelyDisplay display in GetWallpaperDisplays())
                if (display.Index == monitorIndex && display.CanTarget) return display;
            return null;
        }

        /// <summary>
        /// Reads the Lively monitor index from the raw wallpaper-layout model.
        /// The more permissive display catalog is intentionally not used here.
        /// </summary>
        internal bool TryGetActivePrimaryMonitorIndex(out int monitorIndex)
        {
            return ReadPrimaryWallpaperState(out monitorIndex) == PrimaryWallpaperState.Active;
        }

        /// <summary>
        /// Active only when exactly one layout entry is primary and its LivelyInfoPath resolves to
        /// this wallpaper's folder. Any malformed entry or a second primary gives Unknown; no
        /// matching primary gives Inactive. monitorIndex stays -1 unless the result is Active.
        /// </summary>
        private PrimaryWallpaperState ReadPrimaryWallpaperState(out int monitorIndex)
        {
            monitorIndex = -1;
            string directory = WallpaperDirectory;
            string layoutFile = Path.Combine(settingsRoot, "WallpaperLayout.json");
            // Without the wallpaper folder or the layout file, the state cannot be judged, so
            // Unknown rather than Inactive.
            if (directory == null || !File.Exists(layoutFile))
                return PrimaryWallpaperState.Unknown;
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                object entriesObject = serializer.DeserializeObject(File.ReadAllText(layoutFile));
                // A JSON array deserializes to an object array. A top-level JSON object is also
                // enumerable, but yields key/value pairs that fail the map cast below and give
                // Unknown.
                System.Collections.IEnumerable entries = entriesObject as System.Collections.IEnumerable;
                if (entries == null)
                    return PrimaryWallpaperState.Unknown;
                bool primaryFound = false;
                PrimaryWallpaperState state = PrimaryWallpaperState.Inactive;
                foreach (object entry in entries)
                {
                    var map = entry as Dictionary<string, object>;
                    if (map == null || !map.ContainsKey("LivelyScreen"))
                        return PrimaryWallpaperState.Unknown;
                    var screen = map["LivelyScreen"] as Dictionary<string, object>;
                    if (screen == null || !screen.ContainsKey("IsPrimary"))
                        return PrimaryWallpaperState.Unknown;
                    // Convert.ToBoolean accepts a JSON boolean or "true"/"false" text. Other
                    // values throw and end in the catch as Unknown.
                    if (Convert.ToBoolean(screen["IsPrimary"]))
                    {
                        if (primaryFound || !map.ContainsKey("LivelyInfoPath")) return PrimaryWallpaperState.Unknown;
                        primaryFound = true;
                        string path = Convert.ToString(map["LivelyInfoPath"]);
                        if (string.IsNullOrEmpty(path)) return PrimaryWallpaperState.Unknown;
                        // Full paths normalize relative segments before a case-insensitive
                        // compare. A primary showing some other wallpaper leaves the state
                        // Inactive.
                        if (String.Equals(Path.GetFullPath(path), Path.GetFullPath(directory),
                            StringComparison.OrdinalIgnoreCase))
                        {
                            if (!screen.ContainsKey("Index")) return PrimaryWallpaperState.Unknown;
                            monitorIndex = Convert.ToInt32(screen["Index"], CultureInfo.InvariantCulture);
                            // Only negative indices are rejected at this point.
                            if (monitorIndex < 0)
                                return PrimaryWallpaperState.Unknown;
                            state = PrimaryWallpaperState.Active;
                        }
                    }
                }
                return state;
            }
            catch
            {
                // Any read, parse or conversion error anywhere in the layout gives Unknown.
                return PrimaryWallpaperState.Unknown;
            }
        }

        private bool IsPerMonitorArrangement()
        {
            return IsPerMonitorArrangement(settingsRoot);
        }

        /// <summary>
        /// A missing WallpaperArrangement key counts as per-monitor. Integer 0, text "per" in any
        /// case, or text "0" also count. For example, {"WallpaperArrangement":1} gives false, as do
        /// a missing file, bad JSON or a literal null.
        /// </summary>
        internal static bool IsPerMonitorArrangement(string settingsDirectory)
        {
            string path = Path.Combine(settingsDirectory, "Settings.json");
            try
            {
                Dictionary<string, object> settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
                if (settings == null) return false;
                object value;
                if (!settings.TryGetValue("WallpaperArrangement", out value)) return true;
                // JavaScriptSerializer returns small whole JSON numbers as int. Any other value
                // type falls through to the string test, where the cast yields null and the result
                // is false.
                if (value is int) return (int)value == 0;
                string text = value as string;
                return String.Equals(text, "per", StringComparison.OrdinalIgnoreCase) ||
                       String.Equals(text, "0", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Launches Lively hidden with --showApp false from its own folder, then polls 20 times at
        /// 250 ms, about 5 seconds. Launch errors are returned as a failed result.
        /// </summary>
        private BridgeResult EnsureRunning()
        {
            if (IsRunning) return new BridgeResult(true, "壁纸运行组件已运行。");
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(executable, "--showApp false");
                start.WindowStyle = ProcessWindowStyle.Hidden;
                start.WorkingDirectory = Path.GetDirectoryName(executable);
                Process.Start(start);
                for (int i = 0; i < 20; i++)
                {
                    if (IsRunning) return new BridgeResult(true, "壁纸运行组件已启动。");
                    Thread.Sleep(MonitorVerifyDelayMs);
                }
                return new BridgeResult(false, "壁纸运行组件启动超时。");
            }
            catch (Exception ex)
            {
                return new BridgeResult(false, "无法启动壁纸运行组件：" + ex.Message);
            }
        }

        /// <summary>
        /// Runs one short-lived Lively process per call and blocks until it ends. Success only
        /// means exit code 0; confirming the effect is left to the caller's polling.
        /// </summary>
        internal BridgeResult RunCommand(string arguments)
        {
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(executable, arguments);
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.RedirectStandardError = true;
                start.RedirectStandardOutput = true;
                using (Process process = Process.Start(start))
                {
                    // A process still running after 10 seconds is killed and reported as a
                    // timeout.
                    if (!process.WaitForExit(10000))
                    {
                        process.Kill();
                        return new BridgeResult(false, "壁纸操作超时。");
                    }
                    if (process.ExitCode != 0)
                    {
                        // On a nonzero exit, the trimmed standard error text is appended to the
                        // failure message.
                        string error = process.StandardError.ReadToEnd().Trim();
                        return new BridgeResult(false, "壁纸操作失败：" + error);
                    }
                }
                return new BridgeResult(true, "壁纸操作已发送。");
            }
            catch (Exception ex)
            {
                return new BridgeResult(false, "无法连接壁纸运行组件：" + ex.Message);
            }
        }

        /// <summary>
        /// The fixed preferred folder name under &lt;library&gt;\wallpapers wins when it has a
        /// LivelyInfo.json. Otherwise each subfolder's LivelyInfo.json is searched for a fixed
        /// marker text, and the first hit in GetDirectories order is returned. Returns null when
        /// the wallpapers folder is missing or nothing matches.
        /// </summary>
        private string FindWallpaperDirectory()
        {
            string libraryDir = ReadLibraryDirectory();
            string wallpapersDir = Path.Combine(libraryDir, "wallpapers");
            if (!Directory.Exists(wallpapersDir)) return null;

            string preferred = Path.Combine(wallpapersDir, "shallow-sea-weather-wallpaper");
            if (File.Exists(Path.Combine(preferred, "LivelyInfo.json"))) return preferred;

            foreach (string dir in Directory.GetDirectories(wallpapersDir))
            {
                try
                {
                    string infoFile = Path.Combine(dir, "LivelyInfo.json");
                    if (!File.Exists(infoFile)) continue;
                    string text = File.ReadAllText(infoFile, Encoding.UTF8);
                    if (text.Contains("浅海鱼群")) return dir;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Uses WallpaperDir from Settings.json only when it is an absolute path. A relative, empty
        /// or missing value, or any read or parse error, falls back to &lt;settings
        /// root&gt;\Library.
        /// </summary>
        private string ReadLibraryDirectory()
        {
            string settingsFile = Path.Combine(settingsRoot, "Settings.json");
            if (File.Exists(settingsFile))
            {
                try
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(
                        File.ReadAllText(settingsFile, Encoding.UTF8));
                    if (data.ContainsKey("WallpaperDir"))
                    {
                        string custom = Convert.ToString(data["WallpaperDir"]);
                        if (Path.IsPathRooted(custom)) return custom;
                    }
                }
                catch
                {
                }
            }
            return Path.Combine(settingsRoot, "Library");
        }

        /// <summary>
        /// Candidates are tried in order: the managed install path, Program Files, Program Files
        /// (x86), then the per-user Programs folder. The first existing file wins, and none gives
        /// null.
        /// </summary>
        private static string FindExecutable()
        {
            string[] candidates = new string[]
            {
                ManagedLivelyPaths.Executable(),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Lively Wallpaper", "Lively.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Lively Wallpaper", "Lively.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Lively Wallpaper", "Lively.exe")
            };
            foreach (string candidate in candidates)
                if (File.Exists(candidate)) return candidate;
            return null;
        }

        /// <summary>
        /// Quotes one argument for the Windows command-line parser. Backslashes stay literal unless
        /// they precede a quote or the closing quote, where they are doubled. For example, C:\dir\
        /// becomes "C:\dir\\" and a"b becomes "a\"b".
        /// </summary>
        private static string Quote(string value)
        {
            StringBuilder builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                // Backslashes are only counted here; how many to emit depends on the character
                // that follows the run.
                if (c == '\\') { backslashes++; continue; }
                // Before a quote, n backslashes become 2n+1: doubled, plus one to escape the
                // quote. Before any other character they are kept as is.
                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                builder.Append(c);
                backslashes = 0;
            }
            // A trailing run is doubled so that the closing quote is not read as escaped.
            builder.Append('\\', backslashes * 2);
            return builder.Append('"').ToString();
        }

        private static string BooleanText(bool value)
        {
            // Lowercase text, since bool.ToString would give True and False.
            return value ? "true" : "false";
        }

        /// <summary>
        /// Targets the primary screen through the raw layout reader, then delegates with the index
        /// it found.
        /// </summary>
        internal BridgeResult ApplyCitySetting(string query)
        {
            if (!IsInstalled) return new BridgeResult(false, "壁纸运行组件未安装。");
            if (!IsRunning) return new BridgeResult(false, "壁纸运行组件尚未运行。");
            int monitorIndex;
            if (ReadPrimaryWallpaperState(out monitorIndex) != PrimaryWallpaperState.Active)
                return new BridgeResult(false, "请先在主屏幕启用浅海壁纸。");
            if (!IsPerMonitorArrangement())
                return new BridgeResult(false, "请先在 Lively 中选择每屏独立布局。");
            return ApplyCitySetting(query, monitorIndex);
        }

        private BridgeResult ApplyCitySetting(string query, int monitorIndex)
        {
            string normalized;
            // Only the normalized form is sent and later compared, so the confirmation matches
            // what was written.
            if (!WeatherCitySetting.TryNormalize(query, out normalized))
                return new BridgeResult(false, "城市名称无效。");
            string directory = WallpaperDirectory;
            if (directory == null) return new BridgeResult(false, "浅海壁纸尚未添加到壁纸库。");
            string userProperties = Path.Combine(ReadLibraryDirectory(), "SaveData", "wpdata",
                Path.GetFileName(directory), monitorIndex.ToString(CultureInfo.InvariantCulture), "LivelyProperties.json");
            BridgeResult result = RunCommand("setprop --monitor " + monitorIndex.ToString(CultureInfo.InvariantCulture) +
                " --property " + Quote("cityName=" + normalized));
            if (!result.Success) return result;
            // Polls 20 times at 250 ms, about 5 seconds, until the per-monitor file shows the
            // saved city.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                if (HasSavedCity(userProperties, normalized))
                    return new BridgeResult(true, "城市已保存在壁纸设置中。");
                Thread.Sleep(MonitorVerifyDelayMs);
            }
            return new BridgeResult(false, "壁纸运行组件尚未保存城市，请稍后重试。");
        }

        /// <summary>
        /// Expects {"cityName":{"value":"..."}} and compares the value ordinally with the query. A
        /// missing file or bad JSON gives false, which keeps the caller polling.
        /// </summary>
        private static bool HasSavedCity(string path, string query)
        {
            try
            {
                string text = File.ReadAllText(path, Encoding.UTF8);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Dictionary<string, object> map = serializer.Deserialize<Dictionary<string, object>>(text);
                object cityObject;
                if (map == null || !map.TryGetValue("cityName", out cityObject)) return false;
                Dictionary<string, object> city = cityObject as Dictionary<string, object>;
                object value;
                return city != null && city.TryGetValue("value", out value) &&
                    String.Equals(value as string, query, StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deactivates one wallpaper by its Lively monitor index.
        /// </summary>
        public BridgeResult DeactivateWallpaperOnDisplay(int monitorIndex)
        {
            // A null device name skips the name match on the first lookup. Later lookups pin the
            // device name found at that point.
            return DeactivateWallpaperOnDisplay(monitorIndex, null);
        }

        /// <summary>
        /// Closes only the display whose Lively index and native device name both still match.
        /// A changed monitor count or a moved index is treated as ambiguous.
        /// </summary>
        public BridgeResult DeactivateWallpaperOnDisplay(int monitorIndex, string expectedDeviceName)
        {
            // Null means no device check is wanted, but a blank or whitespace name is rejected.
            if (expectedDeviceName != null && String.IsNullOrWhiteSpace(expectedDeviceName))
                return new BridgeResult(false, "目标显示器身份无效，未更改壁纸。");
            if (!IsRunning)
                return new BridgeResult(false, "壁纸运行组件尚未运行，无法确认并关闭此屏壁纸。");
            if (!IsPerMonitorArrangement())
                return new BridgeResult(false, "当前壁纸不是每屏独立模式，无法安全地只关闭目标显示器的壁纸。");
            string directory = WallpaperDirectory;
            if (directory == null)
                return new BridgeResult(false, "无法识别浅海壁纸，未更改目标显示器。");

            // This first snapshot is kept so the other displays can be compared after the close.
            IList<LivelyDisplay> initialDisplays = GetWallpaperDisplays();
            LivelyDisplay target = FindCloseTarget(initialDisplays, monitorIndex, expectedDeviceName);
            if (target == null)
                return new BridgeResult(false, "无法确认目标显示器或其壁纸状态，未更改壁纸。");
            // A display showing another wallpaper, or none, is reported as success without any
            // command.
            if (!SameWallpaperPath(target.CurrentWallpaperPath, directory))
                return new BridgeResult(true, "目标显示器未运行浅海壁纸。");

            // Re-read immediately before the only mutating command.  If identity,
            // target state, or any unrelated monitor has changed, do not guess.
            IList<LivelyDisplay> confirmationDisplays = GetWallpaperDisplays();
            // The second lookup pins the device name from the first, so an index that now points
            // at another monitor yields null.
            target = FindCloseTarget(confirmationDisplays, monitorIndex, target.DeviceName);
            if (target == null || !OtherDisplaysUnchanged(initialDisplays, confirmationDisplays, monitorIndex))
                return new BridgeResult(false, "显示器或壁纸状态已变化，未执行关闭操作。");
            if (!SameWallpaperPath(target.CurrentWallpaperPath, directory))
                return new BridgeResult(true, "目标显示器未运行浅海壁纸。");
            // The arrangement is checked again right before closewp, because a switch away from
            // per-monitor mode could make the command affect more than one screen.
            if (!IsPerMonitorArrangement())
                return new BridgeResult(false, "当前壁纸布局已变化，未执行关闭操作。");

            BridgeResult result = RunCommand("closewp --monitor " +
                monitorIndex.ToString(CultureInfo.InvariantCulture));
            if (!result.Success) return result;
            // Success needs the target to stop showing the wallpaper while every other display
            // still matches the first snapshot. Otherwise polling continues for up to about 15
            // seconds.
            for (int attempt = 0; attempt < MonitorVerifyAttempts; attempt++)
            {
                IList<LivelyDisplay> afterDisplays = GetWallpaperDisplays();
                LivelyDisplay after = FindCloseTarget(afterDisplays, monitorIndex, target.DeviceName);
                if (after != null && !SameWallpaperPath(after.CurrentWallpaperPath, directory) &&
                    OtherDisplaysUnchanged(initialDisplays, afterDisplays, monitorIndex))
                    return new BridgeResult(true, "浅海壁纸已从目标显示器关闭。");
                Thread.Sleep(MonitorVerifyDelayMs);
            }
            return new BridgeResult(false, "关闭命令已发送，但尚未确认目标壁纸关闭且其他显示器保持不变。");
        }

        /// <summary>
        /// The first entry with a matching index decides. If it is not targetable, has unknown
        /// state, lacks a device name, or has an unexpected name, the result is null even when a
        /// later entry shares that index.
        /// </summary>
        internal static LivelyDisplay FindCloseTarget(IList<LivelyDisplay> displays, int monitorIndex, string expectedDeviceName)
        {
            if (displays == null || monitorIndex < 1) return null;
            foreach (LivelyDisplay display in displays)
            {
                if (display.Index != monitorIndex) continue;
                if (!display.CanTarget || !display.WallpaperStateKnown || String.IsNullOrWhiteSpace(display.DeviceName) ||
                    (expectedDeviceName != null && !String.Equals(display.DeviceName, expectedDeviceName, StringComparison.OrdinalIgnoreCase)))
                    return null;
                return display;
            }
            return null;
        }

        /// <summary>
        /// The counts must match. Each non-target display from before must reappear at the same
        /// index with the same device name, primary flag and wallpaper path, and must itself have
        /// been targetable with known state. For example, 3 displays before and 2 after give false.
        /// </summary>
        internal static bool OtherDisplaysUnchanged(IList<LivelyDisplay> before, IList<LivelyDisplay> after, int targetIndex)
        {
            if (before == null || after == null || before.Count != after.Count) return false;
            foreach (LivelyDisplay display in before)
            {
                if (display.Index == targetIndex) continue;
                LivelyDisplay match = FindCloseTarget(after, display.Index, display.DeviceName);
                if (match == null || !display.CanTarget || !display.WallpaperStateKnown ||
                    display.IsPrimary != match.IsPrimary ||
                    !SameWallpaperPath(display.CurrentWallpaperPath,
                        match.CurrentWallpaperPath)) return false;
            }
            return true;
        }
        internal BridgeResult CastNet(int monitorIndex, string deviceName, int netLevel, int cannonLevel)
        {
            // Net and cannon levels must each be from 1 to 5.
            if (netLevel < 1 || netLevel > 5 || cannonLevel < 1 || cannonLevel > 5)
                return new BridgeResult(false, "捕鱼装备等级无效。");
            if (!IsInstalled || !IsRunning) return new BridgeResult(false, "壁纸运行组件尚未运行。");
            LivelyDisplay target = FindTargetDisplay(monitorIndex);
            // The caller's device name must match the display now at this index, ignoring case.
            if (target == null || !String.Equals(target.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                return new BridgeResult(false, "目标显示器已变化，请重新选择屏幕。");
            if (!IsPerMonitorArrangement()) return new BridgeResult(false, "请先在 Lively 中选择每屏独立布局。");
            if (!target.WallpaperStateKnown || !target.IsWallpaperActive)
                return new BridgeResult(false, "请先在目标显示器启用浅海壁纸。");
            // Theme 4 is refused here.
            if (target.ThemeId == 4) return new BridgeResult(false, "请先切换到海洋主题，再开启桌面捕鱼。");
            string packageProperties = Path.Combine(WallpaperDirectory, "LivelyProperties.json");
            try
            {
                // The package file must define castNet with type "button". A missing key throws
                // KeyNotFoundException, and that and any read error fall into the catch with the
                // same message.
                var map = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(packageProperties));
                var button = map["castNet"] as Dictionary<string, object>;
                if (button == null || !String.Equals(Convert.ToString(button["type"]), "button", StringComparison.Ordinal))
                    return new BridgeResult(false, "当前已安装壁纸尚无捕鱼模式，请先使用新版预览。");
            }
            catch
            {
                return new BridgeResult(false, "当前已安装壁纸尚无捕鱼模式，请先使用新版预览。");
            }
            string userProperties = Path.Combine(ReadLibraryDirectory(), "SaveData", "wpdata",
                Path.GetFileName(WallpaperDirectory), monitorIndex.ToString(CultureInfo.InvariantCulture), "LivelyProperties.json");
            try
            {
                // Lively may still be creating this monitor's properties
                // file, so wait briefly for it.
                for (int attempt = 0; attempt < 4 && !File.Exists(userProperties); attempt++)
                    Thread.Sleep(MonitorVerifyDelayMs);
                LivelyPropertyCopy.EnsureCastNetProperty(userProperties, packageProperties);
                LivelyPropertyCopy.EnsureFishingGearProperties(userProperties, packageProperties);
            }
            catch (Exception ex)
            {
                return new BridgeResult(false, "无法同步捕鱼设置：" + ex.Message);
            }

            // Both levels are sent before castNet=true so they are set when the cast is triggered.
            // The first failure stops the sequence.
            string[] assignments = new string[] {
                "fishingNetLevel=" + netLevel.ToString(CultureInfo.InvariantCulture),
                "fishingCannonLevel=" + cannonLevel.ToString(CultureInfo.InvariantCulture)
            };
            foreach (string assignment in assignments)
            {
                BridgeResult saved = RunCommand("setprop --monitor " + monitorIndex.ToString(CultureInfo.InvariantCulture) +
                    " --property " + Quote(assignment));
                if (!saved.Success) return saved;
            }
            // Sent last; no read-back follows, so success only means the command exited with code
            // 0.
            BridgeResult result = RunCommand("setprop --monitor " + monitorIndex.ToString(CultureInfo.InvariantCulture) +
                " --property " + Quote("castNet=true"));
            if (!result.Success) return result;
            return new BridgeResult(true, "已向目标屏幕发送捕鱼模式指令。");
        }

        internal BridgeResult StartBackground()
        {
            // Shares EnsureRunning's launch and 5-second wait.
            if (!IsInstalled) return new BridgeResult(false, "壁纸运行组件未安装，请重新运行安装包。");
            return EnsureRunning();
        }

        internal BridgeResult StopBackground()
        {
            if (!IsRunning) return new BridgeResult(true, "壁纸运行组件已退出。");
            // Asks Lively to exit through its own command, then waits for the process to
            // disappear.
            BridgeResult result = RunCommand("app --shutdown true");
            if (!result.Success) return result;
            // A UTC deadline of 10 seconds, polled every 100 ms, so local clock changes do not
            // stretch or cut the wait.
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline)
            {
                if (!IsRunning) return new BridgeResult(true, "壁纸运行组件已退出。");
                Thread.Sleep(100);
            }
            return new BridgeResult(false, "壁纸运行组件尚未退出，请稍后重试。");
        }

        /// <summary>
        /// Prepares the reefExtension property in the per-monitor file. If the file already holds
        /// the value, it succeeds without a command. Otherwise it sends setprop and polls the file
        /// for up to about 15 seconds.
        /// </summary>
        private BridgeResult SetReefExtension(int monitorIndex, string value)
        {
            string directory = WallpaperDirectory;
            if (directory == null) return new BridgeResult(false, "浅海壁纸尚未导入。");
            string properties = Path.Combine(ReadLibraryDirectory(), "SaveData", "wpdata",
                Path.GetFileName(directory), monitorIndex.ToString(CultureInfo.InvariantCulture), "LivelyProperties.json");
            try
            {
                for (int attempt = 0; attempt < MonitorVerifyAttempts && !File.Exists(properties); attempt++)
                    Thread.Sleep(MonitorVerifyDelayMs);
                LivelyPropertyCopy.EnsureReefExtensionProperty(properties,
                    Path.Combine(directory, "LivelyProperties.json"));
                if (LivelyPropertyCopy.HasReefExtensionValue(properties, value))
                    return new BridgeResult(true, "双屏延展已同步。");
            }
            catch (Exception ex)
            {
                return new BridgeResult(false, "无法准备双屏延展属性：" + ex.Message);
            }
            BridgeResult result = RunCommand("setprop --monitor " + monitorIndex.ToString(CultureInfo.InvariantCulture) +
                " --property " + Quote("reefExtension=" + value));
            if (!result.Success) return result;
            for (int attempt = 0; attempt < MonitorVerifyAttempts; attempt++)
            {
                if (LivelyPropertyCopy.HasReefExtensionValue(properties, value))
                    return new BridgeResult(true, "双屏延展已同步。");
                Thread.Sleep(MonitorVerifyDelayMs);
            }
            return new BridgeResult(false, "未确认双屏延展画面已应用。");
        }

        /// <summary>
        /// Turns reefExtension off on the primary and on every other active display except the
        /// chosen right screen. Then, if that screen qualifies, it sets the extension there. Any
        /// unknown or untargetable display aborts before anything changes, and an inactive primary
        /// is treated as nothing to do.
        /// </summary>
        public BridgeResult SyncReefExtension(string lease)
        {
            if (!IsInstalled || !IsRunning || !IsPerMonitorArrangement())
                return new BridgeResult(false, "双屏延展需要运行中的每屏独立壁纸。");
            IList<LivelyDisplay> displays = GetWallpaperDisplays();
            System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
            // The display catalog and Windows must agree on the screen count, because indices are
            // later used to index AllScreens.
            if (displays.Count != screens.Length || screens.Length == 0)
                return new BridgeResult(false, "显示器布局正在变化，请稍后重试。");
            LivelyDisplay primary = null;
            foreach (LivelyDisplay display in displays)
            {
                if (!display.CanTarget || !display.WallpaperStateKnown)
                    return new BridgeResult(false, "无法安全识别显示器，未修改双屏布局。");
                if (display.IsPrimary) primary = display;
            }
            if (primary == null || !primary.IsWallpaperActive)
                return new BridgeResult(true, "主屏未启用浅海壁纸。");

            // A right-hand display is sought only when the primary uses theme 3 and exactly two
            // screens exist.
            LivelyDisplay right = primary.ThemeId == 3 && screens.Length == 2 ? FindRightExtensionDisplay(displays, screens, primary) : null;
            BridgeResult result = SetReefExtension(primary.Index, "off");
            if (!result.Success) return result;
            foreach (LivelyDisplay display in displays)
            {
                if (display.IsPrimary || !display.IsWallpaperActive || display == right) continue;
                BridgeResult cleared = SetReefExtension(display.Index, "off");
                if (!cleared.Success) return cleared;
            }
            if (right == null) return new BridgeResult(true, "当前没有可用的右侧延展屏幕。");
            // A right screen that is inactive or on another theme is left unchanged and reported
            // as success.
            if (!right.IsWallpaperActive) return new BridgeResult(true, "右侧屏幕未启用玄岩珊瑚，已保留。");
            if (right.ThemeId != 3) return new BridgeResult(true, "右侧屏幕使用其他主题，已保留。");
            // Lively index n is read as AllScreens[n - 1]. The value carries the primary's size,
            // so a 2560 by 1440 primary gives right:2560:1440.
            int height = screens[primary.Index - 1].Bounds.Height;
            int width = screens[primary.Index - 1].Bounds.Width;
            string value = "right:" + width.ToString(CultureInfo.InvariantCulture) +
                ":" + height.ToString(CultureInfo.InvariantCulture);
            return SetReefExtension(right.Index, value);
        }

        /// <summary>
        /// Returns the first non-primary display whose left edge is at or past the primary's right
        /// edge and which shares some vertical range. Example: primary (0,0,1920,1080) and other
        /// (1920,200,1920,1080) give overlap min(1080,1280) - max(0,200) = 880, so the other is
        /// chosen.
        /// </summary>
        private static LivelyDisplay FindRightExtensionDisplay(IList<LivelyDisplay> displays, System.Windows.Forms.Screen[] screens, LivelyDisplay primary)
        {
            System.Drawing.Rectangle primaryBounds = screens[primary.Index - 1].Bounds;
            foreach (LivelyDisplay display in displays)
            {
                if (display.IsPrimary) continue;
                System.Drawing.Rectangle bounds = screens[display.Index - 1].Bounds;
                int verticalOverlap = Math.Min(primaryBounds.Bottom, bounds.Bottom) - Math.Max(primaryBounds.Top, bounds.Top);
                if (bounds.Left >= primaryBounds.Right && verticalOverlap > 0) return display;
            }
            return null;
        }
        /// <summary>
        /// Three outcomes of the raw layout read. Unknown covers anything missing, malformed or
        /// ambiguous, and callers treat it as neither on nor off.
        /// </summary>
        private enum PrimaryWallpaperState
        {
            Active,
            Inactive,
            Unknown
        }
    }
}
