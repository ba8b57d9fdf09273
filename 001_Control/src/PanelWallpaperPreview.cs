/*
 * Shows a rounded preview of the packaged wallpaper inside the panel. Until a WebView2 has loaded
 * the wallpaper's index.html from a folder mapped to a virtual host, it paints a cropped thumbnail
 * with a status message. UpdateSettings serializes each new settings snapshot to JSON and stores
 * it, and the snapshot is pushed to the page by script once navigation succeeds. A version counter
 * lets the page ignore older payloads. Visibility and SetPreviewActive start loading lazily and
 * suspend or resume the page. Any failure disposes the web view and falls back to painting the
 * thumbnail with the error text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ShallowSeaControl {
    /// <summary>Embedded, interactive preview of the packaged wallpaper.</summary>
    internal sealed class PanelWallpaperPreview : UserControl {
        private const string PreviewHost = "appassets.shallowsea.example";
        /// <summary>
        /// The page is served over https from the virtual host, which BeginInitialize maps onto the
        /// wallpaper folder on disk.
        /// </summary>
        private const string PreviewUrl = "https://" + PreviewHost + "/index.html?embed=1&panel=1";

        private WebView2 webView;
        private Image fallbackImage;
        /// <summary>
        /// Latest serialized settings, kept so they can be applied once the page becomes ready.
        /// </summary>
        private string pendingSettings;
        /// <summary>
        /// Bumped on every UpdateSettings and embedded in the script so the page can tell newer
        /// payloads from older ones.
        /// </summary>
        private int settingsVersion;
        /// <summary>
        /// Bumped on every UpdateActivity so a suspend that finishes late can see it has been
        /// superseded.
        /// </summary>
        private int activityVersion;
        /// <summary>
        /// Both flags are reset by ShowFailure, which lets a later visibility change retry
        /// initialization.
        /// </summary>
        private bool initializing;
        private bool ready;

        internal event EventHandler PreviewReady;
        internal string ErrorMessage { get; private set; }
        /// <summary>
        /// Drawn over the thumbnail by OnPaint, cleared when navigation succeeds, and replaced by
        /// the error text on failure.
        /// </summary>
        private string fallbackMessage = "正在加载动态预览…";
        private bool previewActive = true;

        /// <summary>
        /// The web view is not created here, only when the control is visible and active; the
        /// settings given here are queued until then.
        /// </summary>
        internal PanelWallpaperPreview(DesktopSettings settings) {
            BackColor = Color.FromArgb(8, 54, 75);
            DoubleBuffered = true;
            LoadFallbackImage();
            UpdateSettings(settings);
        }

        internal void UpdateSettings(DesktopSettings settings) {
            if (settings == null || IsDisposed) return;
            // Calls from other threads are re-posted to the UI thread, because the fields and the
            // web view are touched only there.
            if (InvokeRequired) {
                BeginInvoke(new Action<DesktopSettings>(UpdateSettings), settings);
                return;
            }

            // Each value is wrapped as {"value": x} by Property, which is the shape handed to the
            // page's applyUserProperties.
            Dictionary<string, object> values = new Dictionary<string, object> {
                { "fishCount", Property(settings.FishCount) },
                { "fishSpeed", Property(settings.FishSpeed) },
                { "frameRateMode", Property(settings.FrameRateMode) },
                { "species0Enabled", Property(settings.Species0Enabled) },
                { "species1Enabled", Property(settings.Species1Enabled) },
                { "species2Enabled", Property(settings.Species2Enabled) },
                { "species3Enabled", Property(settings.Species3Enabled) },
                { "species4Enabled", Property(settings.Species4Enabled) },
                { "species5Enabled", Property(settings.Species5Enabled) },
                { "species6Enabled", Property(settings.Species6Enabled) },
                { "species7Enabled", Property(settings.Species7Enabled) },
                { "species8Enabled", Property(settings.Species8Enabled) },
                { "species9Enabled", Property(settings.Species9Enabled) },
                { "species0Speed", Property(settings.Species0Speed) },
                { "species1Speed", Property(settings.Species1Speed) },
                { "species2Speed", Property(settings.Species2Speed) },
                { "species3Speed", Property(settings.Species3Speed) },
                { "species4Speed", Property(settings.Species4Speed) },
                { "species5Speed", Property(settings.Species5Speed) },
                { "species6Speed", Property(settings.Species6Speed) },
                { "species7Speed", Property(settings.Species7Speed) },
                { "species8Speed", Property(settings.Species8Speed) },
                { "species9Speed", Property(settings.Species9Speed) },
                { "wallpaperTheme", Property(settings.WallpaperTheme) },
                { "seaWaveStrength", Property(settings.SeaWaveStrength) },
                { "cityName", Property(settings.WeatherCityQuery) },
                { "showWeatherCard", Property(settings.WeatherCardVisible) }
            };

            // A non-negative WaveMode wins, otherwise PreservedWeatherMode is used. For example,
            // WaveMode -1 with PreservedWeatherMode 3 gives weatherMode 3, while values outside
            // 0..8 leave the key out.
            int mode = settings.WaveMode >= 0 ? settings.WaveMode : settings.PreservedWeatherMode;
            if (mode >= 0 && mode <= 8) values["weatherMode"] = Property(mode);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            pendingSettings = serializer.Serialize(values);
            // The version is bumped even before the page is ready, so the first push after
            // navigation carries the newest number.
            settingsVersion++;
            // When not ready, the payload waits in pendingSettings and OnNavigationCompleted
            // applies it.
            if (ready) ApplyLatestSettings();
        }

        internal void SetPreviewActive(bool active) {
            if (IsDisposed) return;
            if (InvokeRequired) {
                BeginInvoke(new Action<bool>(SetPreviewActive), active);
                return;
            }
            previewActive = active;
            // Activating while visible starts loading if needed; UpdateActivity does nothing until
            // the page is ready.
            if (active && Visible && !ready) BeginInitialize();
            UpdateActivity();
        }

        /// <summary>
        /// Fails immediately rather than waiting, so callers should wait for PreviewReady; the page
        /// is written to output as PNG.
        /// </summary>
        internal Task CapturePreviewAsync(Stream output) {
            if (!ready || webView == null || webView.IsDisposed) {
                throw new InvalidOperationException("Dynamic wallpaper preview is not ready.");
            }
            return webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, output);
        }

        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            if (Visible && previewActive && !ready) BeginInitialize();
            UpdateActivity();
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            if (Width < 2 || Height < 2) return;
            // The corner radius scales at 30 px per 824 px of width, is capped at a quarter of the
            // shorter side, and is at least 5. For 412x300 that gives min(15, 75) = 15; for
            // 100x16, min(3.64, 4) is raised to 5.
            float radius = (float)Math.Max(5, Math.Min(30 * Width / 824.0, Math.Min(Width, Height) / 4.0));
            float diameter = radius * 2;
            using (GraphicsPath path = new GraphicsPath()) {
                // Four corner arcs run clockwise from the top-left, and CloseFigure joins them
                // with straight edges.
                path.AddArc(0, 0, diameter, diameter, 180, 90);
                path.AddArc(Width - diameter, 0, diameter, diameter, 270, 90);
                path.AddArc(Width - diameter, Height - diameter, diameter, diameter, 0, 90);
                path.AddArc(0, Height - diameter, diameter, diameter, 90, 90);
                path.CloseFigure();
                // The previous Region is disposed only after the new one is assigned, so its GDI
                // handle is released without leaving the control briefly unclipped.
                Region oldRegion = Region;
                Region = new Region(path);
                if (oldRegion != null) oldRegion.Dispose();
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // The visible web view fills the control, so nothing needs to be painted underneath
            // it.
            if (webView != null && webView.Visible) return;
            e.Graphics.Clear(BackColor);
            if (fallbackImage != null) {
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // This is a cover-style crop: the larger ratio fills the control and the overflow
                // is cut evenly from both sides. For an 800x400 control and a 400x400 image, scale
                // is 2, so the source is 400x200 at (0,100).
                float scale = Math.Max((float)Width / fallbackImage.Width, (float)Height / fallbackImage.Height);
                float sourceWidth = Width / scale;
                float sourceHeight = Height / scale;
                RectangleF source = new RectangleF((fallbackImage.Width - sourceWidth) / 2f, (fallbackImage.Height - sourceHeight) / 2f, sourceWidth, sourceHeight);
                e.Graphics.DrawImage(fallbackImage, new RectangleF(0, 0, Width, Height), source, GraphicsUnit.Pixel);
            }
            if (!string.IsNullOrEmpty(fallbackMessage)) {
                // A translucent dark layer keeps the message readable over the thumbnail.
                using (SolidBrush overlay = new SolidBrush(Color.FromArgb(68, 3, 31, 48))) {
                    e.Graphics.FillRectangle(overlay, ClientRectangle);
                }
                using (Font font = new Font("Microsoft YaHei UI", 12f, FontStyle.Regular))
                using (SolidBrush text = new SolidBrush(Color.FromArgb(224, 247, 255)))
                using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                    e.Graphics.DrawString(fallbackMessage, font, text, ClientRectangle, format);
                }
            }
        }

        protected override void Dispose(bool disposing) { if (disposing) { if (webView != null) webView.Dispose(); if (fallbackImage != null) fallbackImage.Dispose(); } base.Dispose(disposing); }

        /// <summary>
        /// Because this is async void, failures inside the try are routed to ShowFailure. The
        /// guards prevent a second start while one is in progress or the page is already loaded.
        /// </summary>
        private async void BeginInitialize() {
            if (initializing || ready || IsDisposed || !Visible || !previewActive) return;
            initializing = true;
            ErrorMessage = null;
            string folder = FindWallpaperFolder();
            // A missing folder or index.html fails at once, without creating any WebView2 objects.
            if (string.IsNullOrEmpty(folder) || !File.Exists(Path.Combine(folder, "index.html"))) {
                ShowFailure("壁纸组件或文件已缺失，请重新运行完整离线安装包修复。");
                return;
            }
            try {
                string userData = InstalledWebViewProfiles.Get("PanelPreviewWebView2");
                // The profile folder comes from InstalledWebViewProfiles under its own name, and
                // null selects the default runtime.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userData);
                if (IsDisposed) return;
                // The web view starts hidden; only UpdateActivity shows it after navigation
                // succeeds, so the painted fallback stays until then.
                webView = new WebView2 { Dock = DockStyle.Fill, Visible = false };
                webView.NavigationCompleted += OnNavigationCompleted;
                Controls.Add(webView);
                await webView.EnsureCoreWebView2Async(environment);
                if (IsDisposed || webView.IsDisposed) return;
                // Context menus, dev tools, the status bar and browser shortcuts are turned off so
                // the preview acts like the wallpaper rather than a browser.
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                webView.CoreWebView2.ProcessFailed += OnProcessFailed;
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping(PreviewHost, folder, CoreWebView2HostResourceAccessKind.DenyCors);
                webView.CoreWebView2.Navigate(PreviewUrl);
            } catch (Exception exception) {
                ShowFailure("动态预览暂不可用：" + exception.Message);
            }
        }

        /// <summary>
        /// A failed navigation tears everything down through ShowFailure. On success the preview is
        /// marked ready, shown or suspended, sent the pending settings, and PreviewReady is raised.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            if (IsDisposed) return;
            if (!e.IsSuccess) {
                ShowFailure("壁纸预览加载失败");
                return;
            }
            initializing = false;
            ready = true;
            fallbackMessage = null;
            UpdateActivity();
            ApplyLatestSettings();
            if (PreviewReady != null) PreviewReady(this, EventArgs.Empty);
        }

        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e) {
            if (IsDisposed) return;
            ShowFailure("动态预览已中断，请重新打开面板");
        }

        /// <summary>
        /// The web view is disposed so OnPaint draws the fallback with the message.
        /// </summary>
        private void ShowFailure(string message) {
            initializing = false;
            ready = false;
            ErrorMessage = message;
            fallbackMessage = message;
            if (webView != null) {
                webView.Dispose();
                webView = null;
            }
            Invalidate();
        }

        private void UpdateActivity() {
            if (!ready || webView == null || webView.IsDisposed) return;
            // The page runs only while the control is both visible and active.
            bool active = Visible && previewActive;
            int version = ++activityVersion;
            if (active) {
                // Errors from Resume are ignored, and the view is shown either way.
                try { webView.CoreWebView2.Resume(); } catch { }
                webView.Visible = true;
            } else {
                webView.Visible = false;
                SuspendWhenHidden(version);
            }
            Invalidate();
        }

        /// <summary>
        /// After the suspend completes, the page is resumed if a newer UpdateActivity has run and
        /// the preview should be active again. This covers a show request that arrived while the
        /// suspend was still in progress.
        /// </summary>
        private async void SuspendWhenHidden(int version) {
            try {
                if (await webView.CoreWebView2.TrySuspendAsync() && version != activityVersion && ready && Visible && previewActive) {
                    webView.CoreWebView2.Resume();
                }
            } catch { }
        }

        /// <summary>
        /// The page skips a payload if it already applied a higher version; an equal version is
        /// applied again. The script retries every 100 ms, up to 80 times (about 8 s), until
        /// wallpaperPropertyListener exists. The first successful delivery also starts the weather
        /// service once.
        /// </summary>
        private async void ApplyLatestSettings() {
            if (!ready || webView == null || string.IsNullOrEmpty(pendingSettings)) return;
            int version = settingsVersion;
            string script = "(function () {\n" +
                "                var version = " + version + ";\n" +
                "                var properties = " + pendingSettings + ";\n" +
                "                var attempts = 0;\n" +
                "                function deliver() {\n" +
                "                    if ((window.__shallowSeaPanelSettingsVersion || 0) > version) return;\n" +
                "                    var listener = window.wallpaperPropertyListener;\n" +
                "                    if (listener && typeof listener.applyUserProperties === 'function') {\n" +
                "                        listener.applyUserProperties(properties);\n" +
                "                        window.__shallowSeaPanelSettingsVersion = version;\n" +
                "                        if (!window.__shallowSeaPanelWeatherStarted) {\n" +
                "                            var sea = window.SHALLOW_SEA;\n" +
                "                            if (sea && sea.weatherService) {\n" +
                "                                window.__shallowSeaPanelWeatherStarted = true;\n" +
                "                                sea.weatherService.start();\n" +
                "                            }\n" +
                "                        }\n" +
                "                    } else if (attempts++ < 80) {\n" +
                "                        window.setTimeout(deliver, 100);\n" +
                "                    }\n" +
                "                }\n" +
                "                deliver();\n" +
                "            })();";
            // Script failures are ignored, and the settings stay pending for the next call.
            try { await webView.CoreWebView2.ExecuteScriptAsync(script); } catch { }
        }

        private void LoadFallbackImage() {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "thumbnail.png");
            if (!File.Exists(path)) return;
            // The image is copied into a new Bitmap so it no longer depends on the stream, and the
            // file can be closed.
            try { using (FileStream stream = File.OpenRead(path)) using (Image source = Image.FromStream(stream)) fallbackImage = new Bitmap(source); }
            catch { fallbackImage = null; }
        }

        private static string FindWallpaperFolder() { return PanelWallpaperLocator.FindWallpaperFolder(); }

        /// <summary>
        /// Wraps a value as {"value": value}.
        /// </summary>
        private static Dictionary<string, object> Property(object value) { return new Dictionary<string, object> { { "value", value } }; }
    }
}
