/*
 * Runs LivelyBridge against a Lively install that is rebuilt for each test under the scratch data
 * folder. The constructor resets the scratch folders, copies the Lively program and the wallpaper
 * folder out of the build output and then creates the bridge. Dispose stops the background after
 * each test. Most tests start the background and activate the wallpaper, then call the bridge and
 * read the results back from the per-monitor LivelyProperties.json through Property, or from
 * Lively's Settings.json and WallpaperLayout.json. Some tests edit Settings.json by hand to put
 * Lively into states the bridge must refuse, and Helper runs LivelyInputRuntime.dll as its own
 * dotnet process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace ShallowSeaControl.Tests
{
    // Lively-backed jobs through LivelyBridge against the stand-in Lively
    // (stubs/lively), installed per user with the wallpaper imported.
    public sealed class LivelyJobsTests : IDisposable
    {
        /// <summary>
        /// Lively's data folder under the scratch Data root; Property and the hand edits of
        /// Settings.json build their paths from it.
        /// </summary>
        private readonly string livelyRoot = Path.Combine(Scratch.Data, "Lively Wallpaper");
        private readonly LivelyBridge bridge;

        public LivelyJobsTests()
        {
            Scratch.Reset();
            // BaseDirectory ends with a '/', so it is trimmed first; GetDirectoryName then returns
            // the parent folder, not BaseDirectory itself. For example, ".../out/tests/" becomes
            // ".../out".
            string build = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            // The last refusal test deletes this Programs folder so that a new bridge reports
            // Lively as not installed.
            Copy(Path.Combine(build, "stubs", "Lively Wallpaper"), Path.Combine(Scratch.Data, "Programs", "Lively Wallpaper"));
            // The wallpaper goes straight into Lively's library, as if already imported, under the
            // folder name that the layout check and Property both use.
            Copy(Path.Combine(build, "ShallowSeaWallpaper"), Path.Combine(livelyRoot, "Library", "wallpapers", "shallow-sea-weather-wallpaper"));
            bridge = new LivelyBridge();
        }

        public void Dispose()
        {
            // This runs after every test, including ones that already called StopBackground, so a
            // second stop must be harmless here.
            bridge.StopBackground();
        }

        [Fact]
        public void ActivatingPutsTheWallpaperOnThePrimaryMonitor()
        {
            Assert.True(bridge.StartBackground().Success);
            Assert.Equal("浅海壁纸已安装，尚未启用", bridge.StatusText);
            Assert.True(bridge.ActivateWallpaper().Success);
            Assert.Equal("浅海壁纸正在主屏幕运行", bridge.StatusText);
            Assert.Contains("shallow-sea-weather-wallpaper", File.ReadAllText(Path.Combine(livelyRoot, "WallpaperLayout.json")));
            // 13 is the fishCount read back right after activation, before any settings are
            // applied.
            Assert.Equal(13, Property(1, "fishCount"));
            Assert.True(bridge.StopBackground().Success);
            Assert.False(bridge.IsRunning);
        }

        [Fact]
        public void FishWeatherAndCitySettingsReachTheMonitor()
        {
            Activate();
            DesktopSettings settings = DesktopSettings.CreateDefault();
            settings.FishCount = 7;
            settings.Species3Speed = 1.5;
            settings.Species9Enabled = true;
            settings.WaveMode = 5;
            settings.SeaWaveStrength = 1.5;
            settings.WeatherCardVisible = false;
            Assert.True(bridge.ApplyFishSettings(settings).Success);
            Assert.True(bridge.ApplyWaveSettings(settings, true).Success);
            // The city is passed with spaces around it and read back trimmed as "北京" below.
            Assert.True(bridge.ApplyCitySetting(" 北京 ").Success);
            Assert.Equal(7, Property(1, "fishCount"));
            Assert.Equal(1.5m, Convert.ToDecimal(Property(1, "species3Speed")));
            Assert.Equal(true, Property(1, "species9Enabled"));
            Assert.Equal(5, Property(1, "weatherMode"));
            Assert.Equal(false, Property(1, "showWeatherCard"));
            Assert.Equal("北京", Property(1, "cityName"));
            settings.WaveMode = 1;
            // With false as the second argument the new WaveMode of 1 is not written, and
            // weatherMode keeps its earlier 5.
            Assert.True(bridge.ApplyWaveSettings(settings, false).Success);
            Assert.Equal(5, Property(1, "weatherMode"));
            Assert.False(bridge.ApplyCitySetting("   ").Success);
            // The fish count applied through the bridge is also expected in the settings loaded
            // from disk.
            Assert.Equal(7, DesktopSettings.Load().FishCount);
        }

        [Fact]
        public void ThemeIsAppliedWithItsLeaseAndThePaidThemesStayLocked()
        {
            Activate();
            LicenseClient license = new LicenseClient();
            Assert.True(license.Allows(2));
            Assert.False(license.Allows(3));
            Assert.False(license.Allows(4));
            // ActiveToken may return null; an empty string is passed then, and applying the lease
            // must still succeed.
            Assert.True(bridge.ApplyLicenseLease(license.ActiveToken() ?? "").Success);
            Assert.True(bridge.ApplyWallpaperTheme(2).Success);
            Assert.Equal(2, Property(1, "wallpaperTheme"));
            Assert.Equal(2, bridge.GetWallpaperDisplays()[0].ThemeId);
        }

        [Fact]
        public void ClickFeedingGoesThroughTheInputHelperAndCastNetSetsTheGear()
        {
            Activate();
            string settingsFile = Path.Combine(livelyRoot, "Settings.json");
            // The Replace only matches the compact form "InputForward":1; if the file were written
            // with spaces, nothing would change and the mode check below would fail.
            File.WriteAllText(settingsFile, File.ReadAllText(settingsFile).Replace("\"InputForward\":1", "\"InputForward\":0"));
            int mode;
            Assert.True(LivelyMouseInputBridge.TryReadMode(bridge, out mode));
            Assert.Equal(0, mode);
            // Turning feeding on is expected to switch Lively's input mode from 0 to 1 and also to
            // write enableFeeding to the wallpaper.
            BridgeResult result = LivelyMouseInputBridge.SetFeedingEnabled(bridge, true);
            Assert.True(result.Success, result.Message);
            Assert.True(LivelyMouseInputBridge.TryReadMode(bridge, out mode));
            Assert.Equal(1, mode);
            Assert.Equal(true, Property(1, "enableFeeding"));
            Assert.True(LivelyMouseInputBridge.SetFeedingEnabled(bridge, false).Success);
            Assert.Equal(false, Property(1, "enableFeeding"));

            LivelyDisplay primary = bridge.GetWallpaperDisplays()[0];
            // Net level 3 and cannon level 5 land as fishingNetLevel and fishingCannonLevel on
            // monitor 1.
            Assert.True(bridge.CastNet(primary.Index, primary.DeviceName, 3, 5).Success);
            Assert.Equal(3, Property(1, "fishingNetLevel"));
            Assert.Equal(5, Property(1, "fishingCannonLevel"));
            // A device name that does not match the index is refused, and so is net level 6 while
            // level 3 was accepted.
            Assert.False(bridge.CastNet(primary.Index, "Display 9", 3, 5).Success);
            Assert.False(bridge.CastNet(primary.Index, primary.DeviceName, 6, 5).Success);
        }

        [Fact]
        public void SecondMonitorThemeAndCloseLeaveTheOtherMonitorUntouched()
        {
            Activate();
            IList<LivelyDisplay> displays = bridge.GetWallpaperDisplays();
            Assert.Equal(2, displays.Count);
            Assert.True(bridge.ActivateWallpaperOnDisplay(2).Success);
            // Theme 1 is sent only to monitor 2; monitor 1 keeps theme 0.
            Assert.True(bridge.ApplyWallpaperTheme(1, 2).Success);
            Assert.Equal(1, Property(2, "wallpaperTheme"));
            Assert.Equal(0, Property(1, "wallpaperTheme"));
            Assert.Equal("浅海壁纸正在主屏与副屏运行", bridge.StatusText);
            // Deactivation needs the device name that belongs to the index; a wrong name is
            // refused, and the primary stays active.
            Assert.True(bridge.DeactivateWallpaperOnDisplay(2, displays[1].DeviceName).Success);
            Assert.Equal("浅海壁纸正在主屏幕运行", bridge.StatusText);
            Assert.False(bridge.DeactivateWallpaperOnDisplay(1, "Display 9").Success);
            Assert.True(bridge.IsWallpaperActiveOnPrimary());
        }

        [Fact]
        public void LivelyJobsRefuseWhenLivelyIsMissingStoppedOrNotPerMonitor()
        {
            DesktopSettings settings = DesktopSettings.CreateDefault();
            // Before StartBackground the bridge reports that it is not running, and apply calls
            // are refused with that reason.
            Assert.Equal("壁纸运行组件尚未运行", bridge.StatusText);
            Assert.Contains("尚未运行", bridge.ApplyFishSettings(settings).Message);
            Activate();
            string settingsFile = Path.Combine(livelyRoot, "Settings.json");
            string original = File.ReadAllText(settingsFile);
            File.WriteAllText(settingsFile, original.Replace("\"WallpaperArrangement\":0", "\"WallpaperArrangement\":1"));
            Assert.Equal("请先在 Lively 中选择每屏独立布局。", bridge.ApplyFishSettings(settings).Message);
            // This edit starts from the original text, so the arrangement is back to 0 but the
            // primary is now listed as index 2, and theme calls are refused.
            File.WriteAllText(settingsFile, original.Replace("\"Index\":1,\"IsPrimary\":true", "\"Index\":2,\"IsPrimary\":true"));
            Assert.Equal("无法安全识别目标显示器，请重新打开控制面板。", bridge.ApplyWallpaperTheme(1).Message);
            Assert.True(bridge.StopBackground().Success);
            Directory.Delete(Path.Combine(Scratch.Data, "Programs"), true);
            Assert.Equal("壁纸运行组件未安装", new LivelyBridge().StatusText);
        }

        [Fact]
        public void InputHelperReportsAndChangesLivelysInputMode()
        {
            Activate();
            string directory = Path.GetDirectoryName(bridge.ExecutablePath);
            // Right after activation Lively's input mode is 1, which the helper prints as
            // "mode=1".
            Assert.Equal("mode=1", Helper("get \"" + directory + "\"").Trim());
            Assert.Equal("ok", Helper("set 1 0 \"" + directory + "\"").Trim());
            Assert.Contains("\"InputForward\":0", File.ReadAllText(Path.Combine(livelyRoot, "Settings.json")));
            // The output is not trimmed here: after the file holds 0, "set 1 1" is expected to
            // print nothing at all, not even a newline.
            Assert.Equal("", Helper("set 1 1 \"" + directory + "\""));
        }

        private void Activate()
        {
            Assert.True(bridge.StartBackground().Success);
            BridgeResult result = bridge.ActivateWallpaper();
            Assert.True(result.Success, result.Message);
        }

        /// <summary>
        /// Each monitor has its own folder, named by its number, and that file maps each property
        /// name to an object that holds a "value" entry.
        /// </summary>
        private object Property(int monitor, string name)
        {
            string path = Path.Combine(livelyRoot, "Library", "SaveData", "wpdata", "shallow-sea-weather-wallpaper", monitor.ToString(), "LivelyProperties.json");
            // JavaScriptSerializer gives whole numbers back as int and fractions as decimal, so
            // the tests compare ints directly and use Convert.ToDecimal for 1.5.
            var properties = new JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, object>>>(File.ReadAllText(path));
            return properties[name]["value"];
        }

        private static string Helper(string arguments)
        {
            // The helper DLL is run from the test output folder by the dotnet.exe under
            // DOTNET_ROOT, with its quoted path first and the arguments after it.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Environment.GetEnvironmentVariable("DOTNET_ROOT"), "dotnet.exe"),
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LivelyInputRuntime.dll") + "\" " + arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // All of stdout is read before WaitForExit, so a full pipe cannot keep the child
                // from exiting.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Recursive copy that creates the target folders and overwrites files already there.
        /// </summary>
        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (string folder in Directory.GetDirectories(from)) Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
        }
    }
}
