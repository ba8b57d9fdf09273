/*
 * Hosts a browser control that loads a local HTML control panel and exchanges JSON messages with
 * it in both directions. Every outgoing packet starts from HostPacket's source, version and type
 * fields. State, toast and page requests are buffered in pending fields and flushed once the page
 * reports "ready"; every other send is dropped while the page is not ready. Incoming messages are
 * checked for origin URL, size, source tag, version and type, then validated field by field and
 * raised as events for the owner to act on. The browser is created lazily once the control has a
 * handle, is visible and is requested active; hiding suspends it, and any failure disposes it and
 * paints an error message in its place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ShallowSeaControl
{
    /// <summary>
    /// Owns one browser instance at a time and re-creates it after a failure. Public Send methods
    /// may be called from any thread: they serialize on the caller's thread and marshal only the
    /// delivery onto the UI thread through OnUi.
    /// </summary>
    internal sealed class WebPanelSurface : UserControl
    {
        /// <summary>
        /// Virtual host name mapped onto the application base directory, so the panel's files load
        /// over HTTPS from local disk.
        /// </summary>
        private const string PanelHost = "panelassets.shallowsea.example";
        /// <summary>
        /// Virtual host name for the wallpaper folder; it is mapped only when PanelWallpaperLocator
        /// finds that folder.
        /// </summary>
        private const string WallpaperHost = "appassets.shallowsea.example";
        /// <summary>
        /// Used both as the navigation target and as the exact match that OnNavigationStarting and
        /// OnWebMessageReceived require, so changing it changes both the loaded page and the
        /// message filter.
        /// </summary>
        private const string PanelUrl = "https://panelassets.shallowsea.example/panel/index.html";
        /// <summary>
        /// Tag that incoming packets must carry in their "source" field, compared ordinally and
        /// case-sensitively.
        /// </summary>
        private const string MessageSource = "shallow-sea-panel";
        /// <summary>
        /// Tag stamped on every outgoing packet so the page can tell host messages apart from its
        /// own.
        /// </summary>
        private const string HostSource = "shallow-sea-host";
        /// <summary>
        /// Outgoing packets carry this version, and incoming packets whose version is not exactly
        /// this integer are dropped.
        /// </summary>
        private const int MessageVersion = 1;

        /// <summary>
        /// Raised last in the "ready" handling, after pending data has been flushed, so handlers
        /// already see IsReady as true.
        /// </summary>
        internal event EventHandler Ready;
        /// <summary>
        /// Raised whenever the ready flag may have changed: on each allowed navigation start
        /// (false), on the page's "ready" message (true) and on every failure (false).
        /// </summary>
        internal event EventHandler ReadyStateChanged;
        internal event EventHandler<PanelSettingRequestEventArgs> SettingRequested;
        internal event EventHandler<PanelActionRequestEventArgs> ActionRequested;
        internal event EventHandler<PanelPageChangedEventArgs> PageChanged;

        internal bool IsReady { get { return ready; } }
        internal string ErrorMessage { get; private set; }

        /// <summary>
        /// Starts as true, so the control initializes as soon as it is visible and has a handle
        /// unless the owner turns it off first.
        /// </summary>
        private bool requestedActive = true;
        internal WebPanelSurface()
        {
            BackColor = Color.White;
        }

        /// <summary>
        /// Records whether the owner wants the panel running. A repeated call with the same value
        /// still retries initialization when active, visible and not ready. After ShowFailure has
        /// disposed the browser, this is how a new attempt starts. UpdateActivity runs only when
        /// the value actually changes.
        /// </summary>
        internal void SetPanelActive(bool active)
        {
            OnUi(delegate
            {
                if (requestedActive == active)
                {
                    if (active && Visible && !ready)
                    {
                        BeginInitialize();
                    }
                    return;
                }
                requestedActive = active;
                if (active && Visible && !ready)
                {
                    BeginInitialize();
                }
                UpdateActivity();
            });
        }

        /// <summary>
        /// Flattens the settings object into the generic state dictionary. Null status texts become
        /// empty strings, and the click-feeding flag comes from the argument rather than from
        /// settings.
        /// </summary>
        internal void SendState(DesktopSettings settings, string statusText, string updateStatusText,
            bool wallpaperClickFeedingEnabled)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            SendState(new Dictionary<string, object>
            {
                { "FishCount", settings.FishCount },
                { "FishSpeed", settings.FishSpeed },
                { "FrameRateMode", settings.FrameRateMode },
                { "Species0Enabled", settings.Species0Enabled },
                { "Species1Enabled", settings.Species1Enabled },
                { "Species2Enabled", settings.Species2Enabled },
                { "Species3Enabled", settings.Species3Enabled },
                { "Species4Enabled", settings.Species4Enabled },
                { "Species5Enabled", settings.Species5Enabled },
                { "Species6Enabled", settings.Species6Enabled },
                { "Species7Enabled", settings.Species7Enabled },
                { "Species8Enabled", settings.Species8Enabled },
                { "Species9Enabled", settings.Species9Enabled },
                { "Species0Speed", settings.Species0Speed },
                { "Species1Speed", settings.Species1Speed },
                { "Species2Speed", settings.Species2Speed },
                { "Species3Speed", settings.Species3Speed },
                { "Species4Speed", settings.Species4Speed },
                { "Species5Speed", settings.Species5Speed },
                { "Species6Speed", settings.Species6Speed },
                { "Species7Speed", settings.Species7Speed },
                { "Species8Speed", settings.Species8Speed },
                { "Species9Speed", settings.Species9Speed },
                { "WallpaperTheme", settings.WallpaperTheme },
                { "WaveMode", settings.WaveMode },
                { "PreservedWeatherMode", settings.PreservedWeatherMode },
                { "SeaWaveStrength", settings.SeaWaveStrength },
                { "WeatherCityQuery", settings.WeatherCityQuery },
                { "WeatherCitySyncPending", settings.WeatherCitySyncPending },
                { "WeatherCardVisible", settings.WeatherCardVisible },
                { "TaskbarTransparencyEnabled", settings.TaskbarTransparencyEnabled },
                { "WallpaperClickFeedingEnabled", wallpaperClickFeedingEnabled },
                { "StatusText", statusText ?? "" },
                { "UpdateStatusText", updateStatusText ?? "" }
            });
        }

        /// <summary>
        /// Serializes on the caller's thread and only stores the JSON on the UI thread. latestState
        /// is kept so a reloaded page gets the state again. pendingState is overwritten, so three
        /// calls made before the page is ready produce a single message that carries the newest
        /// state.
        /// </summary>
        internal void SendState(IDictionary<string, object> state)
        {
            if (state == null) throw new ArgumentNullException("state");
            Dictionary<string, object> packet = HostPacket("state");
            // Copying into a new dictionary puts the state under the "state" key without changing
            // the caller's dictionary.
            packet.Add("state", new Dictionary<string, object>(state));
            string json = new JavaScriptSerializer().Serialize(packet);
            OnUi(delegate
            {
                latestState = json;
                pendingState = json;
                FlushPending();
            });
        }

        /// <summary>
        /// Only the most recent unsent toast is kept; a second toast queued before the page is
        /// ready replaces the first.
        /// </summary>
        internal void ShowToast(string message, bool error)
        {
            Dictionary<string, object> packet = HostPacket("toast");
            packet.Add("message", message ?? "");
            packet.Add("error", error);
            string json = new JavaScriptSerializer().Serialize(packet);
            OnUi(delegate
            {
                pendingToast = json;
                FlushPending();
            });
        }

        /// <summary>
        /// Not buffered: if the page is not ready, the message is dropped, and any posting
        /// exception is swallowed.
        /// </summary>
        internal void SendWindowState(bool maximized)
        {
            Dictionary<string, object> packet = HostPacket("windowState");
            packet.Add("maximized", maximized);
            string json = new JavaScriptSerializer().Serialize(packet);
            OnUi(delegate
            {
                if (!ready || webView == null || webView.IsDisposed || webView.CoreWebView2 == null) return;
                try { webView.CoreWebView2.PostWebMessageAsJson(json); } catch { }
            });
        }

        /// <summary>
        /// Same drop-when-not-ready delivery as SendWindowState; a resize flag missed before
        /// "ready" is not replayed.
        /// </summary>
        internal void SendResizeState(bool resizing)
        {
            Dictionary<string, object> packet = HostPacket("resizeState");
            packet.Add("resizing", resizing);
            string json = new JavaScriptSerializer().Serialize(packet);
            OnUi(delegate
            {
                if (!ready || webView == null || webView.IsDisposed || webView.CoreWebView2 == null) return;
                try { webView.CoreWebView2.PostWebMessageAsJson(json); } catch { }
            });
        }

        /// <summary>
        /// The page name is checked on the caller's thread, so an unknown page throws there instead
        /// of failing silently later. Each call bumps pageVersion so that older page requests lose
        /// to newer ones, both here and inside the page script.
        /// </summary>
        internal void ShowPage(string page)
        {
            if (!ValidPage(page)) throw new ArgumentException("Unknown panel page.", "page");
            OnUi(delegate
            {
                lastPage = page;
                pendingPage = page;
                pageVersion += 1;
                FlushPending();
            });
        }

        /// <summary>
        /// Null until BeginInitialize creates the browser; ShowFailure disposes it and sets it back
        /// to null so initialization can run again.
        /// </summary>
        private WebView2 webView;
        /// <summary>
        /// Set for the whole span from creating the environment to the completed navigation, and
        /// blocks overlapping BeginInitialize calls.
        /// </summary>
        private bool initializing;
        /// <summary>
        /// True only between the page's "ready" message and the next navigation start or failure;
        /// every send and flush checks it.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Set during initialization when no wallpaper folder is found; it decides the
        /// preview-availability flag and the repair toast.
        /// </summary>
        private bool wallpaperMissing;
        /// <summary>
        /// Set on every "ready" message so that the preview availability is posted once for each
        /// page load.
        /// </summary>
        private bool previewAvailabilityPending;
        /// <summary>
        /// Incremented by every UpdateActivity call, which lets a suspension that finishes late
        /// detect that the panel was shown again meanwhile.
        /// </summary>
        private int activityVersion;
        private int pageVersion;
        /// <summary>
        /// latestState and lastPage remember the most recent host requests so that
        /// OnNavigationStarting can queue them again for a reloaded page.
        /// </summary>
        private string latestState;
        private string lastPage;
        /// <summary>
        /// The pending fields hold data that is not yet delivered; FlushPending sets each one back
        /// to null only after it has been posted.
        /// </summary>
        private string pendingState;
        private string pendingToast;
        private string pendingPage;

        /// <summary>
        /// BeginInitialize needs a window handle, so initialization may start here if the control
        /// was already visible and active before the handle existed.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (Visible && requestedActive) BeginInitialize();
        }

        /// <summary>
        /// Becoming visible can start the first initialization; any visibility change also suspends
        /// or resumes the browser through UpdateActivity.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible && requestedActive && !ready) BeginInitialize();
            UpdateActivity();
        }

        /// <summary>
        /// Paints only when the browser is absent or hidden: the background is cleared, and any
        /// error message is drawn centered in the client area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (webView != null && webView.Visible) return;
            e.Graphics.Clear(BackColor);
            if (String.IsNullOrEmpty(ErrorMessage)) return;
            using (Font font = new Font("Microsoft YaHei UI", 11f))
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(32, 69, 85)))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                e.Graphics.DrawString(ErrorMessage, font, brush, ClientRectangle, format);
        }

        /// <summary>
        /// Async void, so errors cannot reach callers and are routed to ShowFailure instead. The
        /// guard makes repeated calls harmless while an attempt is running or a browser already
        /// exists. A missing index file sets ErrorMessage without setting initializing, so a later
        /// call checks for the file again.
        /// </summary>
        private async void BeginInitialize()
        {
            if (initializing || webView != null || IsDisposed || !IsHandleCreated || !Visible || !requestedActive) return;
            string indexPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "panel", "index.html");
            if (!File.Exists(indexPath))
            {
                ErrorMessage = "未找到控制面板页面：" + indexPath;
                Invalidate();
                return;
            }

            initializing = true;
            ErrorMessage = null;
            try
            {
                // The profile folder comes from InstalledWebViewProfiles under this key; the
                // environment uses it as its user data folder.
                string profilePath = InstalledWebViewProfiles.Get("PanelSurfaceWebView2");
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profilePath, null);
                // Each await can resume after the control was disposed, so disposal is checked
                // again before the control tree or the browser is touched.
                if (IsDisposed) return;
                webView = new WebView2 { Dock = DockStyle.Fill, Visible = true };
                Controls.Add(webView);
                await webView.EnsureCoreWebView2Async(environment);
                if (IsDisposed || webView.IsDisposed) return;

                CoreWebView2 browser = webView.CoreWebView2;
                // Context menus, developer tools, browser accelerator keys and the status bar are
                // switched off, while web messaging is enabled because all host–page traffic
                // depends on it.
                browser.Settings.AreDefaultContextMenusEnabled = false;
                browser.Settings.AreDevToolsEnabled = false;
                browser.Settings.AreBrowserAcceleratorKeysEnabled = false;
                browser.Settings.IsStatusBarEnabled = false;
                browser.Settings.IsWebMessageEnabled = true;
                // DenyCors lets the panel load these files directly but blocks cross-origin fetch
                // or XHR access to them.
                browser.SetVirtualHostNameToFolderMapping(PanelHost,
                    AppDomain.CurrentDomain.BaseDirectory,
                    CoreWebView2HostResourceAccessKind.DenyCors);
                string wallpaperPath = PanelWallpaperLocator.FindWallpaperFolder();
                // An empty or null result means no wallpaper folder was found; the host is then
                // left unmapped and the page is told, after "ready", that the preview is
                // unavailable.
                wallpaperMissing = String.IsNullOrEmpty(wallpaperPath);
                if (!wallpaperMissing)
                {
                    browser.SetVirtualHostNameToFolderMapping(WallpaperHost,
                        wallpaperPath, CoreWebView2HostResourceAccessKind.DenyCors);
                }
                browser.WebMessageReceived += OnWebMessageReceived;
                browser.NavigationStarting += OnNavigationStarting;
                // Marking every new-window request as handled without supplying a window
                // suppresses pop-ups from the panel page.
                browser.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs args)
                {
                    args.Handled = true;
                };
                browser.ProcessFailed += OnProcessFailed;
                // Handlers are attached before Navigate so that the first navigation's start,
                // completion and messages are all observed.
                webView.NavigationCompleted += OnNavigationCompleted;
                browser.Navigate(PanelUrl);
            }
            catch (Exception ex)
            {
                ShowFailure("控制面板页面加载失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Cancels any navigation whose URI is not exactly the panel URL, ignoring case. For an
        /// allowed navigation, including a reload, ready is cleared and the latest state and page
        /// are queued again; they are sent once the new page reports "ready". The page version is
        /// bumped because a freshly loaded page starts with no page version of its own.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!TrustedPanelUrl(e.Uri))
            {
                e.Cancel = true;
                return;
            }
            ready = false;
            if (ReadyStateChanged != null) ReadyStateChanged(this, EventArgs.Empty);
            pendingState = latestState;
            if (lastPage != null)
            {
                pendingPage = lastPage;
                pageVersion += 1;
            }
        }

        /// <summary>
        /// Success does not set ready; the control waits for the page's own "ready" message.
        /// initializing is cleared in both outcomes so that a later attempt can run.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            initializing = false;
            if (!e.IsSuccess)
            {
                ShowFailure("控制面板页面加载失败。");
                return;
            }
            UpdateActivity();
        }

        /// <summary>
        /// Every kind of process failure tears the browser down; the user reopens the panel to get
        /// a new one.
        /// </summary>
        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            if (!IsDisposed) ShowFailure("控制面板页面已中断，请重新打开面板。");
        }

        /// <summary>
        /// Drops messages from any other source URL and any message longer than 4096 characters.
        /// Packets that fail to parse, lack the source tag, or whose version does not deserialize
        /// as the integer 1 are also dropped; for example, a string "1" fails the int check.
        /// Unknown types fall through the switch and are ignored.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (IsDisposed || !TrustedPanelUrl(e.Source)) return;
            Dictionary<string, object> packet;
            string json;
            try
            {
                json = e.WebMessageAsJson;
                if (json == null || json.Length > 4096) return;
                packet = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            }
            catch
            {
                return;
            }
            object source;
            object version;
            object type;
            if (packet == null || !packet.TryGetValue("source", out source) ||
                !String.Equals(source as string, MessageSource, StringComparison.Ordinal) ||
                !packet.TryGetValue("version", out version) || !(version is int) ||
                (int)version != MessageVersion ||
                !packet.TryGetValue("type", out type)) return;

            switch (type as string)
            {
                // The order matters here. Ready is set before UpdateActivity and FlushPending
                // because both check it. The missing-wallpaper toast goes out after the flush, so
                // it is not replaced by an older pending toast, and the Ready event comes last.
                case "ready":
                    ready = true;
                    if (ReadyStateChanged != null) ReadyStateChanged(this, EventArgs.Empty);
                    previewAvailabilityPending = true;
                    ErrorMessage = null;
                    UpdateActivity();
                    FlushPending();
                    if (wallpaperMissing)
                        ShowToast("壁纸组件或文件已缺失，请重新运行完整离线安装包修复。", true);
                    if (Ready != null) Ready(this, EventArgs.Empty);
                    break;
                case "setting":
                    ReceiveSetting(packet);
                    break;
                case "displayTheme":
                    ReceiveDisplayTheme(packet);
                    break;
                case "closeDisplay":
                    ReceiveCloseDisplay(packet);
                    break;
                case "redeem":
                    ReceiveLicenseRedeem(packet);
                    break;
                case "register":
                case "login":
                    // Both operations share one validator; the message type itself is passed on as
                    // the operation name.
                    ReceiveAccount(packet, (string)type);
                    break;
                case "logout":
                    ReceiveAccountLogout();
                    break;
                case "changePassword":
                    ReceivePasswordChange(packet);
                    break;
                case "refreshLicense":
                    ReceiveLicenseRefresh();
                    break;
                case "action":
                    ReceiveAction(packet);
                    break;
                case "page":
                    // Only the three known page names are forwarded. lastPage is not changed here,
                    // so it reflects only the pages the host requested.
                    object page;
                    if (packet.TryGetValue("page", out page) && ValidPage(page as string) &&
                        PageChanged != null)
                        PageChanged(this, new PanelPageChangedEventArgs((string)page));
                    break;
            }
        }

        /// <summary>
        /// The field, value and phase keys must all be present. The phase must be "preview" or
        /// "commit", and the event carries the value as normalized by ValidSetting rather than the
        /// raw JSON value.
        /// </summary>
        private void ReceiveSetting(Dictionary<string, object> packet)
        {
            object rawField;
            object rawValue;
            object rawPhase;
            if (!packet.TryGetValue("field", out rawField) ||
                !packet.TryGetValue("value", out rawValue) ||
                !packet.TryGetValue("phase", out rawPhase)) return;
            string field = rawField as string;
            string phase = rawPhase as string;
            object value;
            if ((phase != "preview" && phase != "commit") ||
                !ValidSetting(field, rawValue, out value)) return;
            if (SettingRequested != null)
                SettingRequested(this, new PanelSettingRequestEventArgs(field, value, phase));
        }

        /// <summary>
        /// Only eight action names are accepted. dragStart coordinates are optional, and missing or
        /// out-of-range ones become null without dropping the action. resizeStart requires one of
        /// eight edge names. castNet requires an integral monitor index from 0 to 99 and a device
        /// name of 1–128 characters.
        /// </summary>
        private void ReceiveAction(Dictionary<string, object> packet)
        {
            object rawAction;
            if (!packet.TryGetValue("action", out rawAction)) return;
            string action = rawAction as string;
            if (action != "minimize" && action != "maximize" && action != "close" &&
                action != "activateWallpaper" && action != "checkForUpdates" &&
                action != "castNet" && action != "dragStart" && action != "resizeStart") return;
            int? screenX = null;
            int? screenY = null;
            string edge = null;
            if (action == "dragStart" && packet.TryGetValue("screenX", out object xObject) &&
                packet.TryGetValue("screenY", out object yObject))
            {
                screenX = ScreenCoordinate(xObject);
                screenY = ScreenCoordinate(yObject);
            }
            if (action == "resizeStart")
            {
                if (!packet.TryGetValue("edge", out object rawEdge)) return;
                edge = rawEdge as string;
                if (edge != "left" && edge != "right" && edge != "top" && edge != "topLeft" && edge != "topRight" && edge != "bottom" && edge != "bottomLeft" && edge != "bottomRight") return;
            }
            int? monitorIndex = null;
            string deviceName = null;
            int nominalNetLevel = 1;
            int nominalCannonLevel = 1;
            if (action == "castNet")
            {
                if (!packet.TryGetValue("monitorIndex", out object indexObject) ||
                    !packet.TryGetValue("deviceName", out object displayObject) ||
                    !Numeric(indexObject, out double index) || index < 0d || index > 99d ||
                    index != Math.Floor(index)) return;
                deviceName = displayObject as string;
                if (String.IsNullOrEmpty(deviceName) || deviceName.Length > 128) return;
                monitorIndex = (int)index;
                double parsed;
                // Net and cannon levels default to 1 when absent. If a level is present but is not
                // an integer from 1 to 5, the whole message is dropped: netLevel 3 gives 3, while
                // 2.5 or 6 cancels the action.
                if (packet.TryGetValue("netLevel", out object rawNetLevel))
                {
                    if (!Numeric(rawNetLevel, out parsed) || parsed < 1d || parsed > 5d || parsed != Math.Floor(parsed)) return;
                    nominalNetLevel = (int)parsed;
                }
                if (packet.TryGetValue("cannonLevel", out object rawCannonLevel))
                {
                    if (!Numeric(rawCannonLevel, out parsed) || parsed < 1d || parsed > 5d || parsed != Math.Floor(parsed)) return;
                    nominalCannonLevel = (int)parsed;
                }
            }
            if (ActionRequested != null) ActionRequested(this,
                new PanelActionRequestEventArgs(action, screenX, screenY, edge,
                    monitorIndex, deviceName, nominalNetLevel, nominalCannonLevel));
        }

        /// <summary>
        /// Rounds to the nearest integer using the default banker's rounding, so 120.6 gives 121
        /// and 120.5 gives 120. Values outside the int range give null instead of overflowing the
        /// cast.
        /// </summary>
        private static int? ScreenCoordinate(object raw)
        {
            double value;
            if (!Numeric(raw, out value) || value < Int32.MinValue || value > Int32.MaxValue)
                return null;
            return (int)Math.Round(value);
        }

        /// <summary>
        /// Returns the normalized value through value. A bool is accepted only for the listed flag
        /// fields; for any other field it falls through to Numeric, which rejects it. Numeric
        /// fields must lie within their inclusive range.
        /// </summary>
        private static bool ValidSetting(string field, object raw, out object value)
        {
            if (field == "WeatherCityQuery")
            {
                string city;
                bool valid = WeatherCitySetting.TryNormalize(raw, out city);
                value = valid ? city : null;
                return valid;
            }
            // A field that is sent but not listed below, such as PreservedWeatherMode or
            // WeatherCitySyncPending, reaches the default case and is rejected.
            value = null;
            if (raw is bool)
            {
                if (field == "Species0Enabled" || field == "Species1Enabled" ||
                    field == "Species2Enabled" || field == "Species3Enabled" ||
                    field == "Species4Enabled" || field == "Species5Enabled" ||
                    field == "Species6Enabled" || field == "Species7Enabled" ||
                    field == "Species8Enabled" || field == "Species9Enabled" ||
                    field == "TaskbarTransparencyEnabled" ||
                    field == "WeatherCardVisible" ||
                    field == "WallpaperClickFeedingEnabled")
                {
                    value = raw;
                    return true;
                }
            }
            double number;
            if (!Numeric(raw, out number)) return false;
            double min;
            double max;
            bool integer;
            switch (field)
            {
                case "FishCount": min = 5; max = 20; integer = true; break;
                case "FishSpeed": min = 0.5; max = 3.0; integer = false; break;
                case "FrameRateMode": min = 0; max = 2; integer = true; break;
                case "Species0Speed": case "Species1Speed": case "Species2Speed":
                case "Species3Speed": case "Species4Speed": case "Species5Speed":
                case "Species6Speed": case "Species7Speed": case "Species8Speed":
                case "Species9Speed":
                    min = 0.5; max = 2.0; integer = false; break;
                case "WallpaperTheme": min = 0; max = 3; integer = true; break;
                case "WaveMode": min = -1; max = 8; integer = true; break;
                case "SeaWaveStrength": min = 0; max = 2; integer = false; break;
                default: return false;
            }
            // Integer fields allow a drift of at most 0.000001 before rounding, so a FishCount of
            // 7.0000001 gives 7 and 21 is rejected. Other fields are rounded to one decimal: a
            // FishSpeed of 1.26 gives 1.3, and 1.25 gives 1.2 because banker's rounding turns 12.5
            // into 12.
            if (number < min || number > max ||
                (integer && Math.Abs(number - Math.Round(number)) > 0.000001)) return false;
            value = integer ? (object)(int)Math.Round(number)
                            : Math.Round(number * 10d) / 10d;
            return true;
        }

        /// <summary>
        /// Accepts only boxed numeric types, so strings and booleans are rejected even if they look
        /// numeric. The long and decimal cases cover large or fractional JSON numbers. NaN and
        /// infinity are rejected as well.
        /// </summary>
        private static bool Numeric(object raw, out double number)
        {
            number = 0;
            if (!(raw is int || raw is long || raw is double || raw is decimal || raw is float)) return false;
            try { number = Convert.ToDouble(raw, CultureInfo.InvariantCulture); }
            catch { return false; }
            return !Double.IsNaN(number) && !Double.IsInfinity(number);
        }

        /// <summary>
        /// A null page fails all three comparisons and is therefore invalid.
        /// </summary>
        private static bool ValidPage(string page)
        {
            return page == "fish" || page == "themes" || page == "waves";
        }

        /// <summary>
        /// The whole URL must match, ignoring case only, so any query string, fragment or other
        /// path makes the check fail.
        /// </summary>
        private static bool TrustedPanelUrl(string source)
        {
            return String.Equals(source, PanelUrl, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each call returns a fresh dictionary, so callers can add their own keys without
        /// affecting other packets.
        /// </summary>
        private static Dictionary<string, object> HostPacket(string type)
        {
            return new Dictionary<string, object>
            {
                { "source", HostSource },
                { "version", MessageVersion },
                { "type", type }
            };
        }

        /// <summary>
        /// Does nothing until the page is ready. Preview availability, state and toast are posted
        /// in that order. Each one is cleared only after it is posted, so an exception leaves it
        /// and everything after it pending for the next flush. The page is applied outside the try
        /// because it goes through a script instead of a message.
        /// </summary>
        private void FlushPending()
        {
            if (!ready || webView == null || webView.IsDisposed || webView.CoreWebView2 == null) return;
            try
            {
                if (previewAvailabilityPending)
                {
                    Dictionary<string, object> packet = HostPacket("previewAvailability");
                    packet.Add("available", !wallpaperMissing);
                    webView.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(packet));
                    previewAvailabilityPending = false;
                }
                if (pendingState != null)
                {
                    webView.CoreWebView2.PostWebMessageAsJson(pendingState);
                    pendingState = null;
                }
                if (pendingToast != null)
                {
                    webView.CoreWebView2.PostWebMessageAsJson(pendingToast);
                    pendingToast = null;
                }
            }
            catch { }
            if (pendingPage != null) ApplyPendingPage();
        }

        /// <summary>
        /// Captures the page and version before awaiting. The script records the version in a
        /// page-side global and skips itself when the page has already seen a newer one, which
        /// keeps scripts that finish out of order harmless. The Serialize call turns the page name
        /// into a quoted script string literal.
        /// </summary>
        private async void ApplyPendingPage()
        {
            if (!ready || pendingPage == null || webView == null || webView.CoreWebView2 == null) return;
            string page = pendingPage;
            int version = pageVersion;
            string encoded = new JavaScriptSerializer().Serialize(page);
            string script = "(function () { var n = " + version +
                "; if ((window.__shallowSeaHostPageVersion || 0) > n) return; " +
                "window.__shallowSeaHostPageVersion = n; " +
                "if (window.ShallowSeaPanel) window.ShallowSeaPanel.showPage(" + encoded + "); })();";
            try
            {
                await webView.CoreWebView2.ExecuteScriptAsync(script);
                // Clears pendingPage only if no newer ShowPage arrived during the await. For
                // example, if ShowPage("fish") runs as version 3 and "waves" arrives as version 4,
                // finishing version 3 leaves "waves" pending.
                if (pageVersion == version) pendingPage = null;
            }
            catch { }
        }

        /// <summary>
        /// Every call bumps activityVersion, even without the browser changing state. When
        /// inactive, the browser is hidden first and then suspended if the page is ready. When
        /// active, it is resumed if ready and then shown; before ready it is only shown.
        /// </summary>
        private void UpdateActivity()
        {
            if (webView == null || webView.IsDisposed) return;
            bool active = Visible && requestedActive;
            int version = ++activityVersion;
            if (!active)
            {
                webView.Visible = false;
                if (ready) SuspendWhenHidden(version);
                return;
            }

            if (ready)
            {
                try { webView.CoreWebView2.Resume(); }
                catch { }
            }
            webView.Visible = true;
        }

        /// <summary>
        /// If the panel was shown again while the suspension was pending, the version no longer
        /// matches, so an already completed suspension is undone with Resume. For example, a hide
        /// at version 5 followed by a show at version 6 resumes after the suspend completes. All
        /// errors are swallowed.
        /// </summary>
        private async void SuspendWhenHidden(int version)
        {
            try
            {
                bool suspended = await webView.CoreWebView2.TrySuspendAsync();
                if (suspended && version != activityVersion && ready && Visible && requestedActive)
                    webView.CoreWebView2.Resume();
            }
            catch { }
        }

        /// <summary>
        /// Resets the flags, disposes the browser and clears the reference so that BeginInitialize
        /// can build a new one. It then invalidates so that OnPaint draws the message. latestState
        /// and lastPage are kept and are queued again on the next navigation.
        /// </summary>
        private void ShowFailure(string message)
        {
            initializing = false;
            ready = false;
            if (ReadyStateChanged != null) ReadyStateChanged(this, EventArgs.Empty);
            ErrorMessage = message;
            if (webView != null)
            {
                webView.Dispose();
                webView = null;
            }
            Invalidate();
        }

        /// <summary>
        /// Runs the action immediately on the UI thread, or queues it with BeginInvoke from other
        /// threads, in which case it runs later. If queuing fails because the control is disposed
        /// or has no usable handle, the action is silently dropped.
        /// </summary>
        private void OnUi(MethodInvoker action)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(action); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }
            else action();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && webView != null) webView.Dispose();
            base.Dispose(disposing);
        }

        internal event EventHandler<PanelAccountRequestEventArgs> AccountRequested;
        internal event EventHandler<PanelPasswordChangeEventArgs> PasswordChangeRequested;
        internal event EventHandler AccountLogoutRequested;
        internal event EventHandler LicenseRefreshRequested;

        /// <summary>
        /// Account properties are read on the caller's thread. The packet is not buffered, so it is
        /// lost if the page is not ready.
        /// </summary>
        internal void SendAccountState(LicenseClient client)
        {
            if (client == null) throw new ArgumentNullException("client");
            Dictionary<string, object> packet = HostPacket("account");
            packet.Add("loggedIn", client.IsLoggedIn);
            packet.Add("username", client.Username);
            packet.Add("accountId", client.AccountId);
            packet.Add("installationId", client.InstallationId);
            string json = new JavaScriptSerializer().Serialize(packet);
            OnUi(delegate
            {
                if (!ready || webView == null || webView.IsDisposed || webView.CoreWebView2 == null) return;
                try { webView.CoreWebView2.PostWebMessageAsJson(json); } catch { }
            });
        }

        /// <summary>
        /// Username must be 1–64 characters and password 1–128; anything else is dropped without a
        /// reply to the page.
        /// </summary>
        private void ReceiveAccount(Dictionary<string, object> packet, string operation)
        {
            object rawUser;
            object rawPassword;
            if (!packet.TryGetValue("username", out rawUser) || !packet.TryGetValue("password", out rawPassword)) return;
            string username = rawUser as string;
            string password = rawPassword as string;
            if (String.IsNullOrEmpty(username) || username.Length > 64 ||
                String.IsNullOrEmpty(password) || password.Length > 128) return;
            if (AccountRequested != null)
                AccountRequested(this, new PanelAccountRequestEventArgs(operation, username, password));
        }

        private void ReceiveAccountLogout()
        {
            if (AccountLogoutRequested != null) AccountLogoutRequested(this, EventArgs.Empty);
        }

        /// <summary>
        /// Both passwords must be 1–128 characters; the new password is not compared with the
        /// current one here.
        /// </summary>
        private void ReceivePasswordChange(Dictionary<string, object> packet)
        {
            object rawCurrent;
            object rawNew;
            if (!packet.TryGetValue("currentPassword", out rawCurrent) ||
                !packet.TryGetValue("newPassword", out rawNew)) return;
            string current = rawCurrent as string;
            string replacement = rawNew as string;
            if (String.IsNullOrEmpty(current) || current.Length > 128 ||
                String.IsNullOrEmpty(replacement) || replacement.Length > 128) return;
            if (PasswordChangeRequested != null)
                PasswordChangeRequested(this, new PanelPasswordChangeEventArgs(current, replacement));
        }

        private void ReceiveLicenseRefresh()
        {
            if (LicenseRefreshRequested != null) LicenseRefreshRequested(this, EventArgs.Empty);
        }

        /// <summary>
        /// Boolean() makes the script result the JSON text "true" or "false", which is compared
        /// case-insensitively. The method returns false without running any script when the page is
        /// not ready.
        /// </summary>
        internal async Task<bool> IsWallpaperPreviewReadyAsync()
        {
            if (!ready || webView == null || webView.CoreWebView2 == null) return false;
            string value = await webView.CoreWebView2.ExecuteScriptAsync(
                "Boolean(window.ShallowSeaPanel && window.ShallowSeaPanel.getPreviewReady())");
            return String.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike the send methods, this throws when the page is not ready. The PNG is written into
        /// the caller's stream, and the caller keeps ownership of that stream.
        /// </summary>
        internal Task CapturePanelAsync(Stream output)
        {
            if (output == null) throw new ArgumentNullException("output");
            if (!ready || webView == null || webView.CoreWebView2 == null)
                throw new InvalidOperationException("The control panel page is not ready.");
            return webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, output);
        }

        internal Task ShowPurchaseDialogForPreviewAsync()
        {
            if (!ready || webView == null || webView.CoreWebView2 == null)
                throw new InvalidOperationException("The control panel page is not ready.");
            // Calls the page function directly, without checking that it exists first.
            return webView.CoreWebView2.ExecuteScriptAsync("window.ShallowSeaPanel.openPurchaseDialog(1)");
        }

        /// <summary>
        /// The parentheses make the script an object expression rather than a block. The result is
        /// the JSON text of that object, which the caller has to parse.
        /// </summary>
        internal Task<string> CaptureLayoutMetricsAsync()
        {
            if (!ready || webView == null || webView.CoreWebView2 == null)
                throw new InvalidOperationException("The control panel page is not ready.");
            return webView.CoreWebView2.ExecuteScriptAsync(
                "({width:window.innerWidth,height:window.innerHeight,dpr:window.devicePixelRatio,viewportScale:window.visualViewport.scale,documentWidth:document.documentElement.clientWidth})");
        }

        /// <summary>
        /// Returns 0 when no browser exists, which the caller can tell apart from a real zoom
        /// factor.
        /// </summary>
        internal double BrowserZoomFactor
        {
            get { return webView == null ? 0 : webView.ZoomFactor; }
        }

        internal event EventHandler<PanelDisplayThemeRequestEventArgs> DisplayThemeRequested;
        internal event EventHandler<PanelDisplayCloseRequestEventArgs> DisplayCloseRequested;

        /// <summary>
        /// A null list yields an empty array. A display is reported active only when livelyRunning
        /// is true and the display reports its wallpaper as active.
        /// </summary>
        internal void SendDisplays(IList<LivelyDisplay> displays, bool livelyRunning)
        {
            List<Dictionary<string, object>> values = new List<Dictionary<string, object>>();
            if (displays != null)
                foreach (LivelyDisplay display in displays)
                    values.Add(new Dictionary<string, object>
                    {
                        { "index", display.Index },
                        { "deviceName", display.DeviceName },
                        { "displayName", display.DisplayName },
                        { "isPrimary", display.IsPrimary },
                        { "active", livelyRunning && display.IsWallpaperActive },
                        { "canTarget", display.CanTarget },
                        { "stateKnown", display.WallpaperStateKnown },
                        { "themeId", display.ThemeId }
                    });
            Dictionary<string, object> packet = HostPacket("displays");
            packet.Add("displays", values);
            packet.Add("running", livelyRunning);
            string json = new JavaScriptSerializer().Serialize(packet);
            OnUi(delegate
            {
                if (!ready || webView == null || webView.IsDisposed || webView.CoreWebView2 == null) return;
                try { webView.CoreWebView2.PostWebMessageAsJson(json); } catch { }
            });
        }

        /// <summary>
        /// Requires a device name of 1–128 characters, an integral monitor index from 0 to 99 and
        /// an integral theme ID from 0 to 4. For example, a themeId of 4 is accepted and 4.5 is
        /// dropped.
        /// </summary>
        private void ReceiveDisplayTheme(Dictionary<string, object> packet)
        {
            object rawIndex;
            object rawDevice;
            object rawTheme;
            if (!packet.TryGetValue("monitorIndex", out rawIndex) ||
                !packet.TryGetValue("deviceName", out rawDevice) ||
                !packet.TryGetValue("themeId", out rawTheme)) return;
            string deviceName = rawDevice as string;
            double index;
            double theme;
            if (String.IsNullOrEmpty(deviceName) || deviceName.Length > 128 ||
                !Numeric(rawIndex, out index) || !Numeric(rawTheme, out theme) ||
                index < 0d || index > 99d || index != Math.Floor(index) ||
                theme < 0d || theme > 4d || theme != Math.Floor(theme)) return;
            if (DisplayThemeRequested != null)
                DisplayThemeRequested(this, new PanelDisplayThemeRequestEventArgs(
                    (int)index, deviceName, (int)theme));
        }

        /// <summary>
        /// Uses the same index and device-name checks as ReceiveDisplayTheme, without a theme.
        /// </summary>
        private void ReceiveCloseDisplay(Dictionary<string, object> packet)
        {
            object rawIndex;
            object rawDevice;
            if (!packet.TryGetValue("monitorIndex", out rawIndex) ||
                !packet.TryGetValue("deviceName", out rawDevice)) return;
            string deviceName = rawDevice as string;
            double index;
            if (String.IsNullOrEmpty(deviceName) || deviceName.Length > 128 ||
                !Numeric(rawIndex, out index) || index < 0d || index > 99d ||
                index != Math.Floor(index)) return;
            if (DisplayCloseRequested != null)
                DisplayCloseRequested(this, new PanelDisplayCloseRequestEventArgs(
                    (int)index, deviceName));
        }

        internal void SendDesktopFishingState(bool active)
        {
            Dictionary<string, object> packet = HostPacket("desktopFishingState");
            packet.Add("active", active);
            string json = new JavaScriptSerializer().Serialize(packet);
            OnUi(delegate
            {
                if (!ready || webView == null || webView.IsDisposed || webView.CoreWebView2 == null) return;
                try { webView.CoreWebView2.PostWebMessageAsJson(json); } catch { }
            });
        }

        internal event EventHandler<LicenseRedeemRequestEventArgs> LicenseRedeemRequested;

        /// <summary>
        /// The lease token is sent, or an empty string if there is no lease. "allowed" holds five
        /// flags for indices 0 to 4, and the expiry is an ISO 8601 round-trip string in UTC, or
        /// empty when there is no lease or no expiry.
        /// </summary>
        internal void SendLicenseState(LicenseClient client)
        {
            if (client == null) throw new ArgumentNullException("client");
            LicenseLease lease = client.CurrentLease();
            Dictionary<string, object> packet = HostPacket("license");
            packet.Add("lease", lease == null ? "" : lease.Token);
            packet.Add("allowed", new[] { client.Allows(0),
                client.Allows(1), client.Allows(2),
                client.Allows(3), client.Allows(4) });
            packet.Add("hasCredential", client.CanRefresh);
            packet.Add("allFeatures", lease != null && lease.AllowsPaidFeatures());
            packet.Add("clownfish", client.AllowsClownfish());
            packet.Add("allExpiresAt", lease == null || !lease.AllExpiresAt.HasValue
                ? "" : lease.AllExpiresAt.Value.UtcDateTime.ToString("o"));
            string json = new JavaScriptSerializer().Serialize(packet);
            OnUi(delegate
            {
                if (!ready || webView == null || webView.IsDisposed || webView.CoreWebView2 == null) return;
                try { webView.CoreWebView2.PostWebMessageAsJson(json); } catch { }
            });
        }

        /// <summary>
        /// Whitespace-only codes are rejected. The length limit is checked before trimming, but the
        /// event receives the trimmed code, so "  AB  " passes as 6 characters and arrives as "AB".
        /// </summary>
        private void ReceiveLicenseRedeem(Dictionary<string, object> packet)
        {
            object raw;
            if (!packet.TryGetValue("code", out raw)) return;
            string code = raw as string;
            if (String.IsNullOrWhiteSpace(code) || code.Length > 100) return;
            if (LicenseRedeemRequested != null)
                LicenseRedeemRequested(this, new LicenseRedeemRequestEventArgs(code.Trim()));
        }
    }
}
