/*
 * Runs the uninstall in a fixed order: close the wallpaper on displays where Lively reports it
 * active, keep asking any other running panel to exit, stop Lively if it is the managed copy, and
 * then delete folders, with the panel's own folder last. A failing step adds a message and does
 * not end the run, so later steps still happen. The result is 0 only when nothing failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ShallowSeaControl
{
    // Removes what the offline installer put down: the Shallow Sea wallpaper in
    // Lively's library and beside the control panel, the "-Dependencies" folder
    // with the managed Lively and panel cache, and the control panel folder.
    internal static class UninstallLauncher
    {
        internal static int Launch(bool silent)
        {
            if (!silent && MessageBox.Show("确定要卸载浅海鱼群吗？\r\n壁纸将从所有显示器关闭，程序文件将被删除。",
                    "浅海鱼群 · 卸载", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 1;

            List<string> failures = new List<string>();
            LivelyBridge bridge = new LivelyBridge();
            string wallpaper = bridge.WallpaperDirectory;
            try
            {
                // Only displays whose state is known and active are closed; an exception ends this
                // loop, but the later steps still run.
                if (bridge.IsRunning)
                    foreach (LivelyDisplay display in bridge.GetWallpaperDisplays())
                        if (display.WallpaperStateKnown && display.IsWallpaperActive)
                        {
                            BridgeResult closed = bridge.DeactivateWallpaperOnDisplay(display.Index, display.DeviceName);
                            if (!closed.Success) failures.Add(closed.Message);
                        }
            }
            catch (Exception ex) { failures.Add(ex.Message); }

            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            // Posts ExitMessage every half second while another process's panel window is still
            // found, and stops on NoTarget, on Failed or at the 20-second deadline. A panel that
            // closes 1.2 s after the first post gets three posts.
            while (InstanceWindowMessenger.Send(ControlPanelForm.ExitMessage) == InstanceMessageResult.Posted && DateTime.UtcNow < deadline)
                Thread.Sleep(500);

            string managed = ManagedLivelyPaths.Executable();
            // Stopping comes before the Dependencies folder is deleted, because Windows will not
            // delete the files of a running executable; a Lively at any other path is left
            // running.
            if (bridge.ExecutablePath != null && managed != null && LivelyDisplayCatalog.SamePath(bridge.ExecutablePath, managed) && bridge.IsRunning)
            {
                BridgeResult stopped = bridge.StopBackground();
                if (!stopped.Success) failures.Add(stopped.Message);
            }

            // Trimming matters for GetDirectoryName below: for C:\A\Panel\ it would give
            // C:\A\Panel, while the trimmed C:\A\Panel gives C:\A.
            string panel = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (wallpaper != null)
            {
                // Goes two levels up from the wallpaper folder: for A\B\Sea this removes
                // A\SaveData\wpdata\Sea.
                Remove(Path.Combine(Directory.GetParent(Directory.GetParent(wallpaper).FullName).FullName,
                    "SaveData", "wpdata", Path.GetFileName(wallpaper)), failures);
                Remove(wallpaper, failures);
            }
            Remove(Path.Combine(Path.GetDirectoryName(panel), "ShallowSeaWallpaper"), failures);
            Remove(ManagedLivelyPaths.DependenciesDirectory(), failures);
            // The panel folder goes last because it holds this running program.
            RemovePanelFolder(panel, failures);

            if (failures.Count == 0) return 0;
            if (!silent)
                MessageBox.Show("卸载未完全完成：\r\n" + string.Join("\r\n", failures.ToArray()),
                    "浅海鱼群 · 卸载", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }

        /// <summary>
        /// A null or missing folder counts as removed; only a failed delete adds a failure.
        /// </summary>
        private static void Remove(string path, List<string> failures)
        {
            try { if (path != null && Directory.Exists(path)) Directory.Delete(path, true); }
            catch (Exception ex) { failures.Add(path + "：" + ex.Message); }
        }

        private static void RemovePanelFolder(string panel, List<string> failures)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                Remove(panel, failures);
                return;
            }
            // Windows keeps the running executable locked: remove the folder
            // from a short-lived shell once this process has exited.
            try
            {
                // Only a failure to start cmd is recorded. Whether rmdir succeeds later is not
                // observed, so a result of 0 does not confirm the folder is gone.
                ProcessStartInfo start = new ProcessStartInfo("cmd.exe",
                    "/c timeout /t 3 /nobreak > nul & rmdir /s /q \"" + panel + "\"");
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                Process.Start(start);
            }
            catch (Exception ex) { failures.Add(panel + "：" + ex.Message); }
        }
    }
}
