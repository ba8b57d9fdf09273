/*
 * Dispatches the command-line modes: uninstall, rendering the control panel to an image file,
 * asking a running instance to exit, or starting the tray application. The tray application is
 * guarded by a per-session mutex. A second plain launch asks the first instance to show its panel,
 * while a second background launch just exits. Preview rendering shows the form and pumps messages
 * until the web surface and wallpaper preview are ready. It then writes layout metrics to path +
 * ".metrics" and the image bytes to path. Exit code 2 means the arguments were not recognised.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ShallowSeaControl {
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 1 && (args[0] == "--uninstall" || args[0] == "--uninstall-silent")) return UninstallLauncher.Launch(args[0] == "--uninstall-silent");
            // Render failures go to path + ".error" and still return 0, so a caller must check for
            // that file rather than the exit code.
            if ((args.Length == 2 || args.Length == 3) && args[0] == "--render-live-preview") {
                try { RenderLivePreview(args[1], args.Length == 3 ? args[2] : null); }
                catch (Exception exception) { System.IO.File.WriteAllText(args[1] + ".error", exception.ToString()); }
                return 0;
            }
            if ((args.Length == 2 || args.Length == 3) && args[0] == "--render-preview") {
                try { RenderLivePreview(args[1], args.Length == 3 ? args[2] : null); }
                catch (Exception exception) { System.IO.File.WriteAllText(args[1] + ".error", exception.ToString()); }
                return 0;
            }
            if (args.Length == 1 && args[0] == "--shutdown") {
                // Any result other than Failed counts as success here, whereas showing the panel
                // below needs Posted.
                InstanceMessageResult shutdownResult = InstanceWindowMessenger.Send(ControlPanelForm.ExitMessage);
                return shutdownResult != InstanceMessageResult.Failed ? 0 : 1;
            }
            // Only no arguments or a lone "--background" reach the tray startup.
            if (args.Length > 0 && !(args.Length == 1 && args[0] == "--background")) return 2;

            bool backgroundLaunch = args.Length == 1 && args[0] == "--background";
            bool ownsSingleInstance;
            // The mutex stays held for the whole Application.Run, so a later launch sees
            // ownsSingleInstance false until this instance exits.
            using (new Mutex(true, @"Local\ShallowSeaControl.Instance", out ownsSingleInstance)) {
                if (!ownsSingleInstance) {
                    if (backgroundLaunch) return 0;
                    InstanceMessageResult result = InstanceWindowMessenger.Send(ControlPanelForm.ShowPanelMessage);
                    return result == InstanceMessageResult.Posted ? 0 : 1;
                }
                Application.Run(new TrayApplicationContext(backgroundLaunch));
            }
            return 0;
        }

        private static void RenderLivePreview(string path, string page) {
            using (ControlPanelForm form = new ControlPanelForm(DesktopSettings.CreateDefault(), new LivelyBridge())) {
                // For "purchase", the themes page is loaded and the purchase dialog is opened once
                // the wallpaper is ready.
                if (!string.IsNullOrEmpty(page)) form.ShowPreviewPage(page == "purchase" ? "themes" : page);
                WebPanelSurface panelSurface = null;
                // If there are several matches, the last direct child WebPanelSurface wins; nested
                // controls are not searched.
                foreach (Control control in form.Controls) if (control is WebPanelSurface) panelSurface = (WebPanelSurface)control;
                if (panelSurface == null) throw new InvalidOperationException("The web panel was not attached.");
                bool ready = false;
                // The handler is attached before Show so a Ready raised during loading is not
                // missed.
                panelSurface.Ready += delegate { ready = true; };
                form.Show();
                // A single 30-second deadline is shared by every wait that follows, including
                // capture.
                DateTime deadline = DateTime.UtcNow.AddSeconds(30);
                // DoEvents lets the web control load on this STA thread while the loop polls.
                while (!ready && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(30); }
                if (!ready) throw new TimeoutException(panelSurface.ErrorMessage ?? "The control panel page did not become ready.");
                bool wallpaperReady = false;
                while (!wallpaperReady && DateTime.UtcNow < deadline) {
                    Task<bool> previewReady = panelSurface.IsWallpaperPreviewReadyAsync();
                    WaitForUiTask(previewReady, deadline);
                    wallpaperReady = previewReady.Result;
                    if (!wallpaperReady) {
                        Application.DoEvents();
                        Thread.Sleep(80);
                    }
                }
                if (!wallpaperReady) throw new TimeoutException("The live wallpaper iframe did not become ready.");
                if (page == "purchase") {
                    WaitForUiTask(panelSurface.ShowPurchaseDialogForPreviewAsync(), deadline);
                    Application.DoEvents();
                    Thread.Sleep(350);
                }
                Task<string> metrics = panelSurface.CaptureLayoutMetricsAsync();
                WaitForUiTask(metrics, deadline);
                // Produces, for example, "form=800x600; surface=800x560; zoom=1; browser=…".
                System.IO.File.WriteAllText(path + ".metrics", string.Format("form={0}x{1}; surface={2}x{3}; zoom={4}; browser={5}", form.ClientSize.Width, form.ClientSize.Height, panelSurface.ClientSize.Width, panelSurface.ClientSize.Height, panelSurface.BrowserZoomFactor, metrics.Result));
                using (System.IO.MemoryStream image = new System.IO.MemoryStream()) {
                    Task capture = panelSurface.CapturePanelAsync(image);
                    WaitForUiTask(capture, deadline);
                    System.IO.File.WriteAllBytes(path, image.ToArray());
                }
            }
        }

        /// <summary>
        /// Polls instead of blocking, so continuations posted back to this UI thread can still run.
        /// </summary>
        private static void WaitForUiTask(Task task, DateTime deadline) {
            while (!task.IsCompleted && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(30); }
            if (!task.IsCompleted) throw new TimeoutException("Wallpaper capture timed out.");
            // Rethrows a failed task's exception directly rather than wrapped in an
            // AggregateException.
            task.GetAwaiter().GetResult();
        }
    }
}
