/*
 * Tests the offline setup: a full install by OfflineSetupBootstrap.Run into a scratch folder, a
 * failed install, the install path rules in SetupInstallLocation, the space check and failure text
 * in SetupStorage, and redaction in SetupErrorReporter. Every test but the last calls
 * Scratch.Reset first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ShallowSeaControl.Tests
{
    public class SetupTests
    {
        [Fact]
        public void InstallLaysDownThePanelAndWallpaperAndImportsIt()
        {
            string folder = Scratch.Reset();
            string target = Path.Combine(folder, "Apps", "ShallowSeaControl");
            List<int> steps = new List<int>();
            string oldPanel = Path.Combine(target, "ShallowSeaControl.exe");
            Directory.CreateDirectory(target);
            // The target already holds a ShallowSeaControl.exe, here an executable shell script
            // that prints 200000 zero bytes, which the install must get past.
            File.WriteAllText(oldPanel, "#!/bin/sh\nhead -c 200000 /dev/zero\n");
            Process.Start("chmod", "+x \"" + oldPanel + "\"").WaitForExit();
            try
            {
                // Run goes onto a worker task with a callback that records each progress percent;
                // the target is passed with a trailing slash.
                var install = System.Threading.Tasks.Task.Run(() => OfflineSetupBootstrap.Run(new string[0], delegate(int percent, string text) { steps.Add(percent); }, target + "/"));
                Assert.True(install.Wait(60000));
                Assert.Equal(0, install.Result);
                Assert.True(File.Exists(Path.Combine(target, "ShallowSeaControl.exe")));
                // The wallpaper goes into a sibling Apps/ShallowSeaWallpaper folder, and the
                // imported copy into Lively's library under scratch Data.
                Assert.True(File.Exists(Path.Combine(folder, "Apps", "ShallowSeaWallpaper", "index.html")));
                string library = Path.Combine(Scratch.Data, "Lively Wallpaper", "Library", "wallpapers", "shallow-sea-weather-wallpaper");
                Assert.True(File.Exists(Path.Combine(library, "LivelyProperties.json")));
                Assert.Contains(library, File.ReadAllText(Path.Combine(target, "install-state.json")));
                Assert.Equal(100, steps[steps.Count - 1]);
                Assert.Single(Directory.GetFiles(Path.Combine(Scratch.Data, "ShallowSeaWallpaper", "Logs"), "setup-*.log"));
            }
            finally
            {
                // Any process whose command line contains the target path is killed, so nothing
                // started from the install folder outlives the test; read errors and processes
                // that exit in the meantime are ignored.
                foreach (string process in Directory.GetDirectories("/proc"))
                    try { if (File.ReadAllText(Path.Combine(process, "cmdline")).Contains(target)) Process.GetProcessById(int.Parse(Path.GetFileName(process))).Kill(); }
                    catch (Exception) { }
            }
        }

        [Fact]
        public void FailedInstallNamesItsStepAndLog()
        {
            string folder = Scratch.Reset();
            // "occupied" is a file, so a target below it cannot be created, and Run is expected to
            // fail at the panel copy step and to name its log.
            File.WriteAllText(Path.Combine(folder, "occupied"), "");
            Assert.NotEqual(0, OfflineSetupBootstrap.Run(new string[0], null, Path.Combine(folder, "occupied", "ShallowSeaControl")));
            Assert.Contains("失败步骤：复制控制面板", OfflineSetupBootstrap.lastError);
            Assert.Contains("安装日志：" + Path.Combine(Scratch.Data, "ShallowSeaWallpaper", "Logs", "setup-"), OfflineSetupBootstrap.lastError);
        }

        [Fact]
        public void InstallLocationMustBeAFullFolderPathBelowARoot()
        {
            Scratch.Reset();
            Assert.Equal(Path.Combine(Scratch.Data, "ShallowSeaControl"), SetupInstallLocation.DefaultPath());
            // Validate trims spaces and the trailing slash; relative paths, the root alone and
            // blanks throw ArgumentException.
            Assert.Equal("/opt/ShallowSeaControl", SetupInstallLocation.Validate(" /opt/ShallowSeaControl/ "));
            Assert.Throws<ArgumentException>(() => SetupInstallLocation.Validate("relative/ShallowSeaControl"));
            Assert.Throws<ArgumentException>(() => SetupInstallLocation.Validate("/"));
            Assert.Throws<ArgumentException>(() => SetupInstallLocation.Validate("  "));
        }

        [Fact]
        public void SpaceCheckAndFailureTextNameTheDiskAndTheStep()
        {
            string folder = Scratch.Reset();
            IOException shortage = Assert.Throws<IOException>(() =>
                SetupStorage.Check(folder, 10 * SetupStorage.MiB, Path.Combine(folder, "ShallowSeaControl"), null, delegate(string root) { return 100 * SetupStorage.MiB; }));
            Assert.Contains("空间不足", shortage.Message);
            Assert.Contains("还需释放：358 MB", shortage.Message);
            SetupStorage.Check(folder, 10 * SetupStorage.MiB, Path.Combine(folder, "ShallowSeaControl"), null, delegate(string root) { return 1024 * SetupStorage.MiB; });
            string failure = SetupStorage.Failure(new UnauthorizedAccessException("denied"), "复制控制面板", folder, folder, "/x/y");
            // The failure text starts with the step and then the path given as the last argument,
            // which the account could not write.
            Assert.StartsWith("失败步骤：复制控制面板\r\n当前账户无法写入安装所需位置：/x/y", failure);
            Assert.Contains("原始错误：denied", failure);
            // For a SetupChildProcessException, the text carries its exit code, here 3.
            Assert.Contains("安装脚本退出码：3", SetupStorage.Failure(new SetupChildProcessException(3, "boom"), "启动", null, null, null));
        }

        [Fact]
        public void DiagnosticReportHidesTheProfileAndSecrets()
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string redacted = SetupErrorReporter.Redact("路径：" + profile + "/x\npassword=abc\nAuthorization: Bearer 1\n正常", 1000);
            // The profile path becomes %USERPROFILE%, and each whole line with a password or
            // Authorization header is replaced.
            Assert.Equal("路径：%USERPROFILE%/x\n[已隐藏敏感行]\n[已隐藏敏感行]\n正常", redacted);
            // With a limit of 4, only the last 4 characters are kept.
            Assert.Equal("6789", SetupErrorReporter.Redact("0123456789", 4));
            Assert.Null(SetupErrorReporter.TrySend("失败步骤：复制控制面板"));
        }
    }
}
