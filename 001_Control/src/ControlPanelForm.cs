/*
 * Hosts a borderless, DPI-aware window whose content is a WebPanelSurface, and turns the surface's
 * requests into saved DesktopSettings changes and calls on a LivelyBridge, a license client, a
 * taskbar bridge and an online updater. UI handlers check input, save settings and queue work on
 * the thread pool; worker threads take bridgeGate (or taskbarGate) around bridge calls and return
 * through PostToUi, which runs the follow-up on the UI thread only while the form and surface
 * still exist. Stale work is dropped by version counters: themeRequestVersion for
 * primary-wallpaper activation and themes, licenseSyncVersion for license syncs,
 * taskbarRequestVersion for taskbar changes, and a per-device counter for single-display
 * operations. Fish and weather saves are debounced through applyTimer, and closingForExit stops
 * new bridge work once shutdown begins.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ShallowSeaControl {
    /// <summary>
    /// Threading rule for this class: applying, pendingApply and the fish/wave pending flags are
    /// changed in handlers and PostToUi callbacks, never in pool threads; counters that pool
    /// threads also read or write go through Interlocked, and closingForExit is volatile so queued
    /// workers see a shutdown started on the UI thread.
    /// </summary>
    internal sealed class ControlPanelForm : Form {
        /// <summary>
        /// Passes no catch server, so CastNet later refuses with a toast instead of calling the
        /// bridge.
        /// </summary>
        public ControlPanelForm(DesktopSettings settings, LivelyBridge bridge)
            : this(settings, bridge, null) {
        }

        /// <summary>
        /// Order matters here: InitializeLicensing runs before confirmedWallpaperTheme is read
        /// because it may reset a theme the license does not allow to 0, and applyTimer is created
        /// before EnsureClownfishAllowed and InitializeCitySync because both can restart it.
        /// </summary>
        internal ControlPanelForm(DesktopSettings settings, LivelyBridge bridge, FishingCatchServer catchServer) {
            this.settings = settings;
            this.bridge = bridge;
            this.catchServer = catchServer;
            Text = "浅海鱼群 · 控制面板";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            // The opening screen's DPI seeds currentDpi, which every later size, minimum size and
            // resize-band calculation scales from until a DPI change message replaces it.
            var openingScreen = ControlPanelDpi.OpeningScreen();
            int openingDpi = ControlPanelDpi.ForScreen(openingScreen);
            currentDpi = openingDpi;
            ClientSize = ControlPanelDpi.Scale(new Size(1200, 750), openingDpi);
            MinimumSize = ControlPanelDpi.Scale(new Size(960, 600), openingDpi);
            // This padding leaves a band of bare form around the docked surface so native resize
            // hit-testing works before the web content loads; UpdateNativeResizeFallback removes
            // it once the surface is ready.
            Padding = new Padding(ResizeEdgePixels());
            StartPosition = FormStartPosition.Manual;
            Location = ControlPanelDpi.CenterOn(openingScreen, ClientSize);
            BackColor = Color.White;

            surface = new WebPanelSurface { Dock = DockStyle.Fill };
            surface.ActionRequested += OnActionRequested;
            surface.SettingRequested += OnPanelSettingRequested;
            surface.DisplayThemeRequested += OnPanelDisplayThemeRequested;
            surface.DisplayCloseRequested += OnPanelDisplayCloseRequested;
            // The web page misses anything sent before it was ready, so on readiness the handler
            // re-sends the maximized flag, the desktop-fishing flag and the full status, and drops
            // the fallback padding.
            surface.Ready += (_, __) => {
                UpdateNativeResizeFallback();
                surface.SendWindowState(WindowState == FormWindowState.Maximized);
                surface.SendDesktopFishingState(desktopFishingActive);
                RefreshStatus();
            };
            surface.ReadyStateChanged += (_, __) => UpdateNativeResizeFallback();
            InitializeLicensing();
            // Starts as the saved theme, already reduced to an allowed one by InitializeLicensing,
            // and is what SelectTheme falls back to when a switch fails.
            confirmedWallpaperTheme = settings.WallpaperTheme;
            Controls.Add(surface);

            // Every save calls Stop then Start on this timer, so it acts as a debounce: three
            // commits 200 ms apart produce one bridge apply 450 ms after the last commit.
            applyTimer = new Timer { Interval = 450 };
            applyTimer.Tick += OnApplyTimer;
            EnsureClownfishAllowed();
            InitializeCitySync();
            // Pushes the initial state even though the page may not be ready yet; the Ready
            // handler repeats it.
            RefreshStatus();
        }

        /// <summary>
        /// Matches the requested page case-insensitively against two names; any other value,
        /// including null, falls back to the fish page.
        /// </summary>
        internal void ShowPreviewPage(string page) {
            surface.ShowPage(string.Equals(page, "waves", StringComparison.OrdinalIgnoreCase) ? "waves" :
                string.Equals(page, "themes", StringComparison.OrdinalIgnoreCase) ? "themes" : "fish");
        }

        /// <summary>
        /// Sends settings, bridge status, update text, click-feeding state, license and account
        /// data, then the display list; if enumerating displays throws, null is sent so the page
        /// still gets the running flag.
        /// </summary>
        public void RefreshStatus() {
            if (!surface.IsDisposed) {
                surface.SendState(settings, bridge.StatusText, updateStatusText, CurrentClickFeedingState());
                surface.SendLicenseState(license);
                surface.SendAccountState(license);
                try { surface.SendDisplays(bridge.GetWallpaperDisplays(), bridge.IsRunning); }
                catch { surface.SendDisplays(null, bridge.IsRunning); }
            }
        }

        /// <summary>
        /// Null is stored as an empty string; the text reaches the page through the SendState call
        /// in RefreshStatus.
        /// </summary>
        private void SetUpdateStatusText(string text) {
            updateStatusText = text ?? "";
            RefreshStatus();
        }

        /// <summary>
        /// Dispatches string actions posted by the web page; unknown action names fall through and
        /// are ignored.
        /// </summary>
        private void OnActionRequested(object sender, PanelActionRequestEventArgs e) {
            switch (e.Action) {
                case "dragStart":
                    // Releasing mouse capture and sending a non-client button-down with the
                    // caption hit code hands the drag to Windows' own move loop, as if the user
                    // had pressed a title bar that this borderless form does not draw.
                    ReleaseCapture();
                    SendMessage(Handle, WmNcLButtonDown, new IntPtr(HtCaption), IntPtr.Zero);
                    break;
                case "resizeStart":
                    BeginResize(e.ResizeEdge);
                    break;
                case "minimize":
                    WindowState = FormWindowState.Minimized;
                    break;
                case "maximize":
                    // Setting MaximizedBounds to the current screen's working area before toggling
                    // keeps a maximized panel off the taskbar; UpdateWindowRegion then switches
                    // the DWM corners and border for the new state.
                    MaximizedBounds = Screen.FromControl(this).WorkingArea;
                    WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                    UpdateWindowRegion();
                    break;
                case "close":
                    Close();
                    break;
                case "activateWallpaper":
                    // No completion callback is needed for a button press from the page; the toast
                    // reports the outcome.
                    RunBridgeAction(null);
                    break;
                case "checkForUpdates":
                    CheckForUpdates();
                    break;
                case "castNet":
                    CastNet(e.MonitorIndex, e.DeviceName, e.NetLevel, e.CannonLevel);
                    break;
            }
        }

        /// <summary>
        /// Persists the live settings, marks the fish part for the next apply and restarts the
        /// debounce; returns false on a save failure so OnPanelSettingRequested can put the old
        /// in-memory value back.
        /// </summary>
        private bool SaveFishSettings() {
            try { settings.Save(); fishApplyPending = true; RefreshStatus(); surface.ShowToast("设置已保存，正在同步到壁纸…", false); applyTimer.Stop(); applyTimer.Start(); return true; }
            catch (Exception ex) { surface.ShowToast("保存失败：" + ex.Message, true); return false; }
        }

        /// <summary>
        /// Same debounce as SaveFishSettings for weather fields; applyMode, passed only for
        /// WaveMode commits, also sets waveModeApplyPending, which stays set until OnApplyTimer
        /// consumes it even if later weather saves pass false.
        /// </summary>
        private bool SaveWaveSettings(bool applyMode) {
            try {
                settings.Save();
                waveApplyPending = true;
                if (applyMode) {
                    waveModeApplyPending = true;
                }
                RefreshStatus();
                surface.ShowToast("天气设置已保存，正在同步到壁纸…", false);
                applyTimer.Stop();
                applyTimer.Start();
                return true;
            }
            catch (Exception ex) { surface.ShowToast("保存天气设置失败：" + ex.Message, true); return false; }
        }

        /// <summary>
        /// Debounced apply: captures which parts are pending, clears the flags, snapshots the
        /// settings and sends fish, wave and city parts to the bridge on a pool thread, then
        /// reports one combined result on the UI thread.
        /// </summary>
        private void OnApplyTimer(object sender, EventArgs e) {
            applyTimer.Stop();
            // Once exit has started, nothing more is sent to the wallpaper.
            if (closingForExit) { return; }
            // Only one apply runs at a time; a tick during a running apply is remembered and the
            // completion callback restarts the timer, so flags set meanwhile are not lost.
            if (applying) { pendingApply = true; return; }
            bool applyFish = fishApplyPending, applyWave = waveApplyPending;
            bool applyWaveMode = waveModeApplyPending;
            bool applyCity = settings.WeatherCitySyncPending;
            // A timer-driven city retry with no fish or wave change runs without any toast, so
            // background retries stay quiet.
            bool silentCityRetry = automaticCitySync && !applyFish && !applyWave;
            automaticCitySync = false;
            // Flags are cleared before the worker starts, so saves made while it runs set them
            // again and are picked up by the next pass.
            fishApplyPending = false; waveApplyPending = false; waveModeApplyPending = false;
            // A tick with nothing pending and no city to sync does no work and leaves applying
            // false.
            if (!applyFish && !applyWave && !applyCity) { return; }
            applying = true;
            // The worker reads this copy, never the live settings the UI thread keeps editing.
            var snapshot = CopySettings();
            ThreadPool.QueueUserWorkItem(delegate {
                BridgeResult result;
                BridgeResult waveResult = null;
                BridgeResult cityResult = null;
                try { lock (bridgeGate) {
                    // Shutdown may begin while the work item waits for the lock, so closingForExit
                    // is checked again inside it; applying is still reset through the UI thread.
                    if (closingForExit) { PostToUi(new MethodInvoker(delegate { applying = false; })); return; }
                    // The default covers a city-only pass, where neither fish nor wave replaces it
                    // before the city step.
                    result = new BridgeResult(true, "设置已应用。");
                    if (applyFish) { result = bridge.ApplyFishSettings(snapshot); }
                    // Combining rule: a later step's result replaces the current one when the
                    // current succeeded or the later failed, so the final result is the last
                    // failure if any. Example: fish fails and wave succeeds, leaving the fish
                    // failure; city then fails and its failure is reported.
                    if (applyWave) { waveResult = bridge.ApplyWaveSettings(snapshot, applyWaveMode); if (!waveResult.Success || result.Success) { result = waveResult; } }
                    if (applyCity) { cityResult = bridge.ApplyCitySetting(snapshot.WeatherCityQuery); if (!cityResult.Success || result.Success) { result = cityResult; } }
                } }
                catch (Exception ex) { result = new BridgeResult(false, ex.Message); }
                PostToUi(new MethodInvoker(delegate {
                    applying = false;
                    // The pending city flag is cleared only if the applied snapshot and the live
                    // settings still hold the same query, so a new city typed during the apply
                    // stays pending; if saving the cleared flag fails, the flag is set back so the
                    // sync is retried.
                    if (cityResult != null && cityResult.Success && snapshot.WeatherCitySyncPending
                            && settings.WeatherCitySyncPending
                            && string.Equals(snapshot.WeatherCityQuery, settings.WeatherCityQuery, StringComparison.Ordinal)) {
                        settings.WeatherCitySyncPending = false;
                        try { settings.Save(); }
                        catch { settings.WeatherCitySyncPending = true; }
                    }
                    // Restore the atomic "apply and preserve" request if the
                    // bridge command did not complete before another weather
                    // setting arrives; otherwise that later setting would
                    // collapse to an ordinary one-shot weather application.
                    if (applyWaveMode && (waveResult == null || !waveResult.Success)) {
                        waveModeApplyPending = true;
                    }
                    // Example: fish and city applied together yield the fish message, since the
                    // city-only text needs both fish and wave absent.
                    string okText = applyCity && !applyFish && !applyWave ? "城市已同步到壁纸"
                        : applyFish && applyWave ? "鱼群与天气设置已应用"
                        : (applyWave ? "天气设置已应用" : "鱼群设置已应用");
                    if (!silentCityRetry) {
                        // On failure the toast says the settings are kept on this machine and
                        // appends the bridge message.
                        surface.ShowToast(result.Success ? okText : "已保存到本机；" + result.Message, !result.Success);
                    }
                    RefreshStatus();
                    // A tick that arrived during the apply restarts the debounce here, giving the
                    // deferred changes their own pass.
                    if (pendingApply) { pendingApply = false; applyTimer.Start(); }
                }));
            });
        }

        /// <summary>
        /// Tray entry point for activation; the callback runs on the UI thread with the bridge
        /// result, or with a superseded failure if a newer activation or theme request won.
        /// </summary>
        internal void ActivateWallpaperFromTray(Action<BridgeResult> completed) {
            RunBridgeAction(completed);
        }

        /// <summary>
        /// Switches the primary wallpaper theme: saves the choice, then on a pool thread activates
        /// the wallpaper if needed, applies the license lease and theme and syncs the reef
        /// extension, reverting to the last confirmed theme on failure.
        /// </summary>
        private void SelectTheme(int themeId) {
            // Theme ids outside 0 to 4 are ignored without feedback.
            if (themeId < 0 || themeId > 4) { return; }
            if (!license.Allows(themeId)) {
                // For a theme the license refuses, the toast text depends on whether the id is 4;
                // RefreshStatus re-renders the picker back to the saved theme.
                surface.ShowToast(themeId == 4 ? "四季森林仍在开发中。" : "玄岩珊瑚免费使用，请先注册或登录账号。", true);
                surface.ShowPage("themes");
                RefreshStatus();
                return;
            }
            // The choice is saved before any bridge work; if the save throws, the in-memory value
            // is put back and nothing is sent.
            int previousTheme = settings.WallpaperTheme;
            settings.WallpaperTheme = themeId;
            try { settings.Save(); }
            catch (Exception ex) {
                settings.WallpaperTheme = previousTheme;
                RefreshStatus();
                surface.ShowToast("保存主题失败：" + ex.Message, true);
                return;
            }
            RefreshStatus();
            surface.ShowToast("正在切换壁纸主题…", false);
            // Incrementing makes this the newest primary request; older theme or activation
            // workers and their UI callbacks compare against the counter and stop.
            int request = Interlocked.Increment(ref themeRequestVersion);
            ThreadPool.QueueUserWorkItem(delegate {
                BridgeResult result;
                // CompareExchange with equal values is an atomic read; checking before waiting on
                // bridgeGate lets a superseded request skip the lock, and the check is repeated
                // inside it.
                if (request != Interlocked.CompareExchange(ref themeRequestVersion, 0, 0)) { return; }
                BridgeResult extensionResult = null;
                try { lock (bridgeGate) {
                    if (closingForExit || request != Interlocked.CompareExchange(ref themeRequestVersion, 0, 0)) { return; }
                    // The license is checked again in the worker because logout or expiry can land
                    // between the click and this point.
                    result = !license.Allows(themeId)
                        ? new BridgeResult(false, "主题授权已变化，请刷新后重试。")
                        : (bridge.IsWallpaperActiveOnPrimary() ? new BridgeResult(true, "壁纸已启用。") : bridge.ActivateWallpaper());
                    // Each step runs only if the previous one succeeded, so the theme is never
                    // applied without a lease.
                    if (result.Success) { result = bridge.ApplyLicenseLease(license.ActiveToken()); }
                    if (result.Success) { result = bridge.ApplyWallpaperTheme(themeId); }
                    // The extension result is kept apart from result, so a failed extension sync
                    // does not fail the switch and only changes the success toast.
                    if (result.Success) { extensionResult = bridge.SyncReefExtension(license.ActiveToken()); }
                    // Recorded from the worker with Interlocked because the UI thread and
                    // EnsureSelectedThemeAllowed read and reset the same field.
                    if (result.Success) { Interlocked.Exchange(ref confirmedWallpaperTheme, themeId); }
                } }
                catch (Exception ex) { result = new BridgeResult(false, ex.Message); }
                PostToUi(new MethodInvoker(delegate {
                    // A newer request owns the outcome, so a stale callback changes nothing and
                    // shows nothing.
                    if (request != themeRequestVersion) { return; }
                    if (!result.Success) {
                        // Falls back to the last confirmed theme if the license still allows it,
                        // otherwise to theme 0; if saving that fallback fails, a distinct toast is
                        // shown and the normal result toast is skipped.
                        int confirmed = Interlocked.CompareExchange(ref confirmedWallpaperTheme, 0, 0);
                        settings.WallpaperTheme = license.Allows(confirmed) ? confirmed : 0;
                        try { settings.Save(); }
                        catch (Exception restoreError) {
                            surface.ShowToast("切换失败，且无法恢复原设置：" + restoreError.Message, true);
                            RefreshStatus();
                            return;
                        }
                    }
                    surface.ShowToast(result.Success
                        ? (extensionResult != null && !extensionResult.Success
                            ? "主屏主题已切换；副屏延展未启用：" + extensionResult.Message
                            : "壁纸主题已切换")
                        : "切换失败：" + result.Message, !result.Success);
                    RefreshStatus();
                    // A theme change can reset the wallpaper's own state, so fish and wave
                    // settings are both re-sent through the debounce.
                    if (result.Success) {
                        fishApplyPending = true;
                        waveApplyPending = true;
                        applyTimer.Stop();
                        applyTimer.Start();
                    }
                })); });
        }

        /// <summary>
        /// Activates the wallpaper on the primary display, applies the lease and the saved theme
        /// and syncs the extension; it shares themeRequestVersion with SelectTheme, so whichever of
        /// the two started last wins.
        /// </summary>
        private void RunBridgeAction(Action<BridgeResult> completed) {
            surface.ShowToast("正在启用浅海壁纸…", false);
            int request = Interlocked.Increment(ref themeRequestVersion);
            ThreadPool.QueueUserWorkItem(delegate {
                BridgeResult result;
                try { lock (bridgeGate) {
                    // During shutdown the worker ends here without posting any follow-up.
                    if (closingForExit) {
                        return;
                    }
                    // A newer request that arrived while this one waited for the lock turns this
                    // one into a superseded failure without touching the bridge.
                    if (request != Interlocked.CompareExchange(ref themeRequestVersion, 0, 0)) {
                        result = new BridgeResult(false, "启用操作已被后续操作取代。");
                    } else {
                        result = bridge.ActivateWallpaper();
                        if (result.Success) { result = bridge.ApplyLicenseLease(license.ActiveToken()); }
                        // The live setting is read here on the pool thread; SelectTheme saves its
                        // choice before bumping the version, so a later switch makes this request
                        // stale.
                        if (result.Success) { result = bridge.ApplyWallpaperTheme(settings.WallpaperTheme); }
                        // The extension sync result is discarded in this path; activation success
                        // does not depend on it.
                        if (result.Success) { bridge.SyncReefExtension(license.ActiveToken()); }
                    }
                } }
                catch (Exception ex) { result = new BridgeResult(false, ex.Message); }
                PostToUi(new MethodInvoker(delegate {
                    // Stale completions skip the toast and the re-apply, but a tray caller still
                    // receives a superseded result rather than the old one.
                    if (request != Interlocked.CompareExchange(ref themeRequestVersion, 0, 0)) {
                        if (completed != null) { completed(new BridgeResult(false, "启用操作已被后续操作取代。")); }
                        return;
                    }
                    surface.ShowToast(result.Message, !result.Success);
                    RefreshStatus();
                    if (completed != null) { completed(result); }
                    // After activation the wallpaper receives the current fish and wave settings
                    // through the debounce.
                    if (result.Success) {
                        fishApplyPending = true;
                        waveApplyPending = true;
                        applyTimer.Stop();
                        applyTimer.Start();
                    }
                })); });
        }

        /// <summary>
        /// Marshals a pool-thread follow-up onto the UI thread with BeginInvoke; the follow-up is
        /// dropped if the form is disposed or has no window handle.
        /// </summary>
        private void PostToUi(MethodInvoker callback) {
            try {
                // BeginInvoke needs a created handle, so a form that is closed or not yet shown
                // simply loses the callback.
                if (IsDisposed || !IsHandleCreated) {
                    return;
                }
                BeginInvoke((MethodInvoker)(delegate {
                    // Checked again when the message is processed, because the form or surface can
                    // be disposed between posting and dispatch.
                    if (!IsDisposed && !surface.IsDisposed) {
                        callback();
                    }
                }));
            }
            catch (ObjectDisposedException) {
            }
            catch (InvalidOperationException) {
                // The native window can be destroyed between the handle check and BeginInvoke.
            }
        }

        /// <summary>
        /// Copies fish, species, theme, wave and weather fields into a fresh instance so a worker
        /// sees one consistent set; properties not listed, such as TaskbarTransparencyEnabled, keep
        /// DesktopSettings' defaults in the copy.
        /// </summary>
        private DesktopSettings CopySettings() {
            return new DesktopSettings {
                FishCount = settings.FishCount,
                FishSpeed = settings.FishSpeed,
                FrameRateMode = settings.FrameRateMode,
                Species0Enabled = settings.Species0Enabled,
                Species1Enabled = settings.Species1Enabled,
                Species2Enabled = settings.Species2Enabled,
                Species3Enabled = settings.Species3Enabled,
                Species4Enabled = settings.Species4Enabled,
                Species5Enabled = settings.Species5Enabled,
                Species6Enabled = settings.Species6Enabled,
                Species7Enabled = settings.Species7Enabled,
                Species8Enabled = settings.Species8Enabled,
                Species9Enabled = settings.Species9Enabled,
                Species0Speed = settings.Species0Speed,
                Species1Speed = settings.Species1Speed,
                Species2Speed = settings.Species2Speed,
                Species3Speed = settings.Species3Speed,
                Species4Speed = settings.Species4Speed,
                Species5Speed = settings.Species5Speed,
                Species6Speed = settings.Species6Speed,
                Species7Speed = settings.Species7Speed,
                Species8Speed = settings.Species8Speed,
                Species9Speed = settings.Species9Speed,
                WallpaperTheme = settings.WallpaperTheme,
                WaveMode = settings.WaveMode,
                WeatherModesVersion = settings.WeatherModesVersion,
                SeaWaveStrength = settings.SeaWaveStrength,
                PreservedWeatherMode = settings.PreservedWeatherMode,
                WeatherCityQuery = settings.WeatherCityQuery,
                WeatherCityUserSaved = settings.WeatherCityUserSaved,
                WeatherCitySyncPending = settings.WeatherCitySyncPending,
                WeatherCardVisible = settings.WeatherCardVisible
            };
        }

        /// <summary>
        /// On first show, the logical 1200 by 750 client is applied again through ResizeClientTo,
        /// which measures the frame from the live window, and the panel is centred on the screen it
        /// actually appeared on; licensing starts here, not in the constructor.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            if (!initialSizeApplied) {
                initialSizeApplied = true;
                ResizeClientTo(ControlPanelDpi.Scale(new Size(1200, 750), currentDpi));
                Location = ControlPanelDpi.CenterOn(Screen.FromControl(this), Size);
            }
            surface.SetPanelActive(true);
            StartLicensing();
        }

        /// <summary>
        /// Turns a wanted client size into a window size by adding the current frame thickness.
        /// Example: Width 1202 with ClientSize.Width 1200 and a wanted width of 1500 gives Width
        /// 1502.
        /// </summary>
        private void ResizeClientTo(Size clientSize) {
            Size = new Size(clientSize.Width + Width - ClientSize.Width,
                clientSize.Height + Height - ClientSize.Height);
        }

        /// <summary>
        /// The surface is told it is active only while the form is visible and not minimized.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            if (surface != null) {
                surface.SetPanelActive(Visible && WindowState != FormWindowState.Minimized);
            }
        }

        /// <summary>
        /// The DWM corner and border attributes need a window handle, so they are applied as soon
        /// as one exists.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            UpdateWindowRegion();
        }

        /// <summary>
        /// Each resize refreshes the DWM look, the fallback padding, the maximized flag and the
        /// surface's active state.
        /// </summary>
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            UpdateWindowRegion();
            if (surface != null) {
                UpdateNativeResizeFallback();
                bool maximized = WindowState == FormWindowState.Maximized;
                // announcedMaximized is null until the first resize, so the first resize always
                // reports and later ones report only a change.
                if (!announcedMaximized.HasValue || announcedMaximized.Value != maximized) {
                    announcedMaximized = maximized;
                    surface.SendWindowState(maximized);
                }
                surface.SetPanelActive(Visible && WindowState != FormWindowState.Minimized);
            }
        }

        /// <summary>
        /// Synchronous exit step: records whether an apply was scheduled, running or deferred,
        /// marks the form as closing so queued workers stop, bumps themeRequestVersion to make
        /// pending theme work stale, then deactivates the wallpaper under bridgeGate, waiting for
        /// any bridge call in progress.
        /// </summary>
        internal BridgeResult CloseWallpaperOnExit() {
            bool bridgeWasActive = applyTimer.Enabled || applying || pendingApply;
            closingForExit = true;
            Interlocked.Increment(ref themeRequestVersion);
            applyTimer.Stop();
            BridgeResult result;
            try { lock (bridgeGate) { result = bridge.DeactivateWallpaper(); } }
            catch (Exception ex) { result = new BridgeResult(false, ex.Message); }
            // If deactivation fails, exit is abandoned: the closing and apply flags are reset and
            // the debounce restarts if it had work, so the panel keeps running normally.
            if (!result.Success) {
                closingForExit = false;
                applying = false;
                pendingApply = false;
                if (bridgeWasActive) { applyTimer.Start(); }
            }
            return result;
        }

        /// <summary>
        /// Order of handling: the two private messages are consumed first, then non-client sizing,
        /// then the fallback resize hit test, then DPI changes; everything else goes to the base
        /// window procedure.
        /// </summary>
        protected override void WndProc(ref Message message) {
            // The show and exit messages are turned into events and are not passed to the base
            // procedure.
            if (message.Msg == ShowPanelMessage) {
                EventHandler handler = ExternalShowRequested;
                if (handler != null) {
                    handler(this, EventArgs.Empty);
                }
                return;
            }
            if (message.Msg == ExitMessage) {
                EventHandler handler = ExternalExitRequested;
                if (handler != null) {
                    handler(this, EventArgs.Empty);
                }
                return;
            }
            if (TryHandleNonClientSize(ref message)) {
                return;
            }
            if (TryHandleNativeResizeHitTest(ref message)) {
                return;
            }
            if (TryHandleDpiResize(ref message)) {
                return;
            }
            base.WndProc(ref message);
        }

        /// <summary>
        /// Stops and disposes the city, weather-input, apply and license timers before the base
        /// form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                DisposeCitySync();
                DisposeWeatherInputGuard();
                applyTimer.Dispose();
                DisposeLicensing();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Raised from WndProc when ShowPanelMessage or ExitMessage arrives on this window's
        /// handle.
        /// </summary>
        internal event EventHandler ExternalShowRequested;
        internal event EventHandler ExternalExitRequested;

        /// <summary>
        /// Called from InitializeLicensing, so the account events are wired during construction.
        /// </summary>
        private void InitializeAccountEvents() {
            surface.AccountRequested += OnAccountRequested;
            surface.PasswordChangeRequested += OnPasswordChangeRequested;
            surface.AccountLogoutRequested += OnAccountLogoutRequested;
            surface.LicenseRefreshRequested += OnLicenseRefreshRequested;
        }

        /// <summary>
        /// Register or log in on a pool thread; licensingBusy is switched from 0 to 1 with
        /// CompareExchange so only one account or license request runs at a time, and a second
        /// request gets a wait toast.
        /// </summary>
        private void OnAccountRequested(object sender, PanelAccountRequestEventArgs e) {
            if (Interlocked.CompareExchange(ref licensingBusy, 1, 0) != 0) {
                surface.ShowToast("账号请求正在处理，请稍候。", false);
                return;
            }
            surface.ShowToast(e.Operation == "register" ? "正在注册账号…" : "正在登录…", false);
            ThreadPool.QueueUserWorkItem(delegate {
                Exception failure = null;
                try {
                    if (e.Operation == "register") { license.Register(e.Username, e.Password); }
                    else { license.Login(e.Username, e.Password); }
                }
                catch (Exception ex) { failure = ex; }
                // The busy flag is cleared before posting, so it is released even if the form is
                // gone and the UI callback is dropped.
                Interlocked.Exchange(ref licensingBusy, 0);
                PostToUi(new MethodInvoker(delegate {
                    if (failure != null) { surface.ShowToast(failure.Message, true); }
                    else {
                        // A successful login counts as a fresh license refresh, pushing back the
                        // six-hour refresh in OnLicenseTimer.
                        lastLicenseRefreshUtc = DateTime.UtcNow;
                        surface.ShowToast("已登录，可免费使用玄岩珊瑚。", false);
                        // New entitlements can change which theme and clownfish setting are
                        // allowed and what lease the wallpaper needs, so both are brought in line
                        // here.
                        EnsureSelectedThemeAllowed();
                        SyncWallpaperAccessAsync();
                    }
                    RefreshStatus();
                }));
            });
        }

        /// <summary>
        /// Logs out on a pool thread; the UI follow-up runs whether or not Logout threw, since
        /// theme access must be rechecked either way, and only the toast differs.
        /// </summary>
        private void OnAccountLogoutRequested(object sender, EventArgs e) {
            if (Interlocked.CompareExchange(ref licensingBusy, 1, 0) != 0) {
                surface.ShowToast("账号请求正在处理，请稍候。", false);
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate {
                Exception failure = null;
                try { license.Logout(); }
                catch (Exception ex) { failure = ex; }
                Interlocked.Exchange(ref licensingBusy, 0);
                PostToUi(new MethodInvoker(delegate {
                    EnsureSelectedThemeAllowed();
                    RefreshStatus();
                    SyncWallpaperAccessAsync();
                    surface.ShowToast(failure == null ? "已退出账号。" : "本机已退出，但保存登录状态失败：" + failure.Message, failure != null);
                }));
            });
        }

        /// <summary>
        /// Manual refresh needs a logged-in account; passing true makes RefreshLicenseAsync toast
        /// both success and network failures.
        /// </summary>
        private void OnLicenseRefreshRequested(object sender, EventArgs e) {
            if (!license.IsLoggedIn) {
                surface.ShowToast("请先登录账号。", true);
                return;
            }
            RefreshLicenseAsync(true);
        }

        /// <summary>
        /// Changes the password on a pool thread under the same single-request flag; the toast
        /// carries either a success message or the exception text.
        /// </summary>
        private void OnPasswordChangeRequested(object sender, PanelPasswordChangeEventArgs e) {
            if (Interlocked.CompareExchange(ref licensingBusy, 1, 0) != 0) {
                surface.ShowToast("账号请求正在处理，请稍候。", false);
                return;
            }
            surface.ShowToast("正在修改密码…", false);
            ThreadPool.QueueUserWorkItem(delegate {
                Exception failure = null;
                try { license.ChangePassword(e.CurrentPassword, e.NewPassword); }
                catch (Exception ex) { failure = ex; }
                Interlocked.Exchange(ref licensingBusy, 0);
                PostToUi(new MethodInvoker(delegate {
                    surface.ShowToast(failure == null ? "密码已修改。" : failure.Message, failure != null);
                    RefreshStatus();
                }));
            });
        }

        /// <summary>
        /// Creates the license client, detects the two render-preview command-line flags, wires
        /// license and account events and creates the one-minute license timer, which
        /// StartLicensing starts later.
        /// </summary>
        private void InitializeLicensing() {
            license = new LicenseClient();
            string[] arguments = Environment.GetCommandLineArgs();
            // In preview mode the panel never starts the licensing timer, never syncs wallpaper
            // access and never writes settings for license corrections.
            licensePreviewOnly = Array.Exists(arguments, delegate(string arg) {
                return arg == "--render-preview" || arg == "--render-live-preview";
            });
            surface.LicenseRedeemRequested += OnLicenseRedeemRequested;
            InitializeAccountEvents();
            licenseTimer = new Timer { Interval = 60000 };
            licenseTimer.Tick += OnLicenseTimer;
            // A saved theme the license does not allow becomes theme 0 in memory; the save is
            // skipped in preview mode and a save failure is ignored, leaving the corrected value
            // in memory only.
            if (!license.Allows(settings.WallpaperTheme)) {
                settings.WallpaperTheme = 0;
                if (!licensePreviewOnly) {
                    try { settings.Save(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Runs once per form lifetime and never in preview mode; with a refreshable license it
        /// refreshes (which ends in a wallpaper sync), otherwise it syncs wallpaper access with the
        /// current token straight away.
        /// </summary>
        private void StartLicensing() {
            if (licensingStarted || licensePreviewOnly) {
                return;
            }
            licensingStarted = true;
            licenseTimer.Start();
            if (license.CanRefresh) {
                RefreshLicenseAsync(false);
            }
            else {
                SyncWallpaperAccessAsync();
            }
        }

        /// <summary>
        /// Once a minute: rechecks theme and clownfish access and refreshes the page, then makes at
        /// most one network call, a full refresh once six hours have passed or else a heartbeat
        /// every HeartbeatInterval.
        /// </summary>
        private void OnLicenseTimer(object sender, EventArgs e) {
            if (IsDisposed || closingForExit) {
                return;
            }
            EnsureSelectedThemeAllowed();
            RefreshStatus();
            if (!license.CanRefresh) {
                return;
            }
            DateTime now = DateTime.UtcNow;
            // With lastLicenseRefreshUtc still at DateTime.MinValue, the first tick with a
            // refreshable license always takes the refresh branch.
            if (now - lastLicenseRefreshUtc >= TimeSpan.FromHours(6)) {
                // A refresh is not started while a heartbeat is in flight; it is tried again on
                // the next tick.
                if (Interlocked.CompareExchange(ref heartbeatBusy, 0, 0) == 0) {
                    RefreshLicenseAsync(false);
                }
            }
            else if (now - lastHeartbeatUtc >= HeartbeatInterval
                     && Interlocked.CompareExchange(ref licensingBusy, 0, 0) == 0) {
                SendHeartbeatAsync();
            }
        }

        /// <summary>
        /// Sends one heartbeat at a time using heartbeatBusy as a CompareExchange flag; the
        /// timestamp is taken before the call, so a failed heartbeat still waits a full interval.
        /// </summary>
        private void SendHeartbeatAsync() {
            if (Interlocked.CompareExchange(ref heartbeatBusy, 1, 0) != 0) {
                return;
            }
            lastHeartbeatUtc = DateTime.UtcNow;
            ThreadPool.QueueUserWorkItem(delegate {
                bool licenseWasRejected = false;
                try { license.Heartbeat(); }
                catch (LicenseRejectedException) { licenseWasRejected = true; }
                catch { }
                Interlocked.Exchange(ref heartbeatBusy, 0);
                if (licenseWasRejected) {
                    PostToUi(new MethodInvoker(delegate {
                        EnsureSelectedThemeAllowed();
                        RefreshStatus();
                        SyncWallpaperAccessAsync();
                    }));
                }
            });
        }

        /// <summary>
        /// Redeems a trial code for a logged-in account, under the same single-request flag as the
        /// other account actions.
        /// </summary>
        private void OnLicenseRedeemRequested(object sender, LicenseRedeemRequestEventArgs e) {
            if (!license.IsLoggedIn) {
                surface.ShowToast("请先登录账号，再兑换体验码。", true);
                return;
            }
            if (Interlocked.CompareExchange(ref licensingBusy, 1, 0) != 0) {
                surface.ShowToast("授权请求正在处理，请稍候。", false);
                return;
            }
            surface.ShowToast("正在核验体验码…", false);
            ThreadPool.QueueUserWorkItem(delegate {
                Exception failure = null;
                try { license.Redeem(e.Code); }
                catch (Exception ex) { failure = ex; }
                Interlocked.Exchange(ref licensingBusy, 0);
                PostToUi(new MethodInvoker(delegate {
                    if (failure != null) { surface.ShowToast(failure.Message, true); }
                    else {
                        surface.ShowToast("体验码已绑定账号，权益已更新。", false);
                        RefreshStatus();
                        SyncWallpaperAccessAsync();
                    }
                }));
            });
        }

        /// <summary>
        /// Refreshes the license on a pool thread; showSuccess false is the background mode, where
        /// only a rejection is toasted.
        /// </summary>
        private void RefreshLicenseAsync(bool showSuccess = false) {
            if (Interlocked.CompareExchange(ref licensingBusy, 1, 0) != 0) {
                if (showSuccess) { surface.ShowToast("账号请求正在处理，请稍候。", false); }
                return;
            }
            // Both timestamps move to now, so the next heartbeat waits a full HeartbeatInterval
            // after this refresh.
            lastLicenseRefreshUtc = DateTime.UtcNow;
            lastHeartbeatUtc = lastLicenseRefreshUtc;
            ThreadPool.QueueUserWorkItem(delegate {
                Exception failure = null;
                try { license.Refresh(); }
                catch (Exception ex) { failure = ex; }
                Interlocked.Exchange(ref licensingBusy, 0);
                PostToUi(new MethodInvoker(delegate {
                    // A rejection is shown even in background mode because it removes
                    // entitlements.
                    if (failure is LicenseRejectedException) {
                        surface.ShowToast(failure.Message, true);
                    }
                    else if (failure != null) {
                        // A short network outage should not suppress the next
                        // mandatory refresh for six hours. Retry after five.
                        lastLicenseRefreshUtc = DateTime.UtcNow.AddHours(-6).AddMinutes(5);
                        if (showSuccess) { surface.ShowToast(failure.Message, true); }
                    }
                    else if (showSuccess) { surface.ShowToast("账号权益已刷新。", false); }
                    // Runs after every outcome, so expired entitlements are enforced even when the
                    // refresh itself failed.
                    EnsureSelectedThemeAllowed();
                    RefreshStatus();
                    SyncWallpaperAccessAsync();
                }));
            });
        }

        /// <summary>
        /// Enforces the license on the current settings: clownfish first, then the theme; a theme
        /// no longer allowed becomes 0 with a saved setting, a warning toast and a wallpaper sync.
        /// </summary>
        private void EnsureSelectedThemeAllowed() {
            EnsureClownfishAllowed();
            if (license.Allows(settings.WallpaperTheme)) {
                return;
            }
            settings.WallpaperTheme = 0;
            // The confirmed theme is reset too, so a later failed switch cannot fall back to the
            // revoked theme.
            Interlocked.Exchange(ref confirmedWallpaperTheme, 0);
            // Bumping the version makes any queued theme or activation work stale, so it cannot
            // apply the revoked theme after this reset.
            Interlocked.Increment(ref themeRequestVersion);
            // A save failure is ignored; the corrected value stays in memory and is written by the
            // next successful save.
            try { settings.Save(); }
            catch { }
            surface.ShowToast("授权已到期或失效，已切回免费主题。", true);
            SyncWallpaperAccessAsync();
        }

        /// <summary>
        /// Turns species 3 off when it is enabled but not licensed; in preview mode only the
        /// in-memory value changes, otherwise it is saved (failures ignored) and a fish apply is
        /// scheduled.
        /// </summary>
        private void EnsureClownfishAllowed() {
            if (!settings.Species3Enabled || license.AllowsClownfish()) {
                return;
            }
            settings.Species3Enabled = false;
            if (licensePreviewOnly) {
                return;
            }
            try { settings.Save(); }
            catch { }
            fishApplyPending = true;
            // The null check lets this method run before applyTimer exists without throwing.
            if (applyTimer != null) {
                applyTimer.Stop();
                applyTimer.Start();
            }
        }

        /// <summary>
        /// Pushes the license lease and allowed themes to every display showing the wallpaper, then
        /// re-sends fish settings and the reef extension; token, theme, a settings copy and both
        /// version counters are captured on the UI thread.
        /// </summary>
        private void SyncWallpaperAccessAsync() {
            if (licensePreviewOnly || closingForExit) {
                return;
            }
            string token = license.ActiveToken();
            // The primary theme sent is the saved one if allowed, otherwise theme 0, even if the
            // saved setting has not been reset yet.
            int theme = license.Allows(settings.WallpaperTheme) ? settings.WallpaperTheme : 0;
            DesktopSettings fishSettings = CopySettings();
            int request = Interlocked.CompareExchange(ref themeRequestVersion, 0, 0);
            int sync = Interlocked.Increment(ref licenseSyncVersion);
            ThreadPool.QueueUserWorkItem(delegate {
                try { lock (bridgeGate) {
                    // Either a newer primary theme request or a newer sync makes this one stale,
                    // so it returns without touching any display.
                    if (closingForExit || request != Interlocked.CompareExchange(ref themeRequestVersion, 0, 0)
                        || sync != Interlocked.CompareExchange(ref licenseSyncVersion, 0, 0)) {
                        return;
                    }
                    var displays = bridge.GetWallpaperDisplays();
                    // Re-reads the display list up to four more times, 750 ms apart (at most three
                    // seconds), until a targetable display reports known, active wallpaper; after
                    // the last attempt it continues with whatever it has.
                    for (int attempt = 0; attempt < 4 && !Enumerable.Any(displays, delegate(LivelyDisplay display) {
                        return display.CanTarget && display.WallpaperStateKnown && display.IsWallpaperActive;
                    }); attempt++) {
                        if (closingForExit || sync != Interlocked.CompareExchange(ref licenseSyncVersion, 0, 0)) { return; }
                        // Logon can lose the first shell/Lively snapshot. A
                        // couple of bounded re-reads restore the same token,
                        // display theme and fishing state without user action.
                        Thread.Sleep(750);
                        displays = bridge.GetWallpaperDisplays();
                    }
                    // The versions are checked again because the waits above give newer requests
                    // time to start.
                    if (closingForExit || request != Interlocked.CompareExchange(ref themeRequestVersion, 0, 0)
                        || sync != Interlocked.CompareExchange(ref licenseSyncVersion, 0, 0)) { return; }
                    foreach (LivelyDisplay display in displays) {
                        if (display.CanTarget && display.WallpaperStateKnown && display.IsWallpaperActive) {
                            BridgeResult lease = bridge.ApplyLicenseLease(token, display.Index);
                            if (lease.Success) {
                                // The primary display gets the allowed saved theme; other displays
                                // keep their own ThemeId, lowered to 0 if the license refuses it,
                                // and a negative ThemeId leaves the display's theme untouched
                                // after the lease.
                                int displayTheme = display.IsPrimary ? theme : display.ThemeId;
                                if (displayTheme >= 0) {
                                    if (!license.Allows(displayTheme)) { displayTheme = 0; }
                                    bridge.ApplyWallpaperTheme(displayTheme, display.Index);
                                }
                            }
                        }
                    }
                    // These two calls run even when no display was active.
                    bridge.ApplyFishSettings(fishSettings);
                    bridge.SyncReefExtension(token);
                } }
                catch { }
                PostToUi(new MethodInvoker(delegate { RefreshStatus(); }));
            });
        }

        private void DisposeLicensing() {
            if (licenseTimer != null) {
                licenseTimer.Dispose();
            }
        }

        internal void SyncReefExtensionAfterDisplayChange() {
            ThreadPool.QueueUserWorkItem(delegate {
                // Windows can publish the new monitor geometry slightly before
                // Lively rebuilds its wallpaper surfaces. Reapplying after that
                // settle window forces every extension bounds/path update.
                Thread.Sleep(1500);
                // Runs under bridgeGate and is skipped once exit has started; errors are ignored
                // and the status is refreshed either way.
                try { lock (bridgeGate) { if (closingForExit) { return; } bridge.SyncReefExtension(license.ActiveToken()); } }
                catch { }
                PostToUi(new MethodInvoker(delegate { RefreshStatus(); }));
            });
        }

        /// <summary>
        /// Starts the weather-input guard, starts the bridge's background side on a pool thread
        /// (syncing wallpaper access on success, toasting on failure) and applies the saved taskbar
        /// transparency quietly.
        /// </summary>
        internal void StartBackgroundComponents() {
            StartWeatherInputGuard();
            ThreadPool.QueueUserWorkItem(delegate {
                BridgeResult result;
                try { lock (bridgeGate) {
                    if (closingForExit) { return; }
                    result = bridge.StartBackground();
                } }
                catch (Exception ex) { result = new BridgeResult(false, ex.Message); }
                PostToUi(new MethodInvoker(delegate {
                    if (closingForExit) { return; }
                    if (!result.Success) {
                        surface.ShowToast(result.Message, true);
                    } else {
                        SyncWallpaperAccessAsync();
                    }
                    RefreshStatus();
                }));
            });
            ApplyTaskbarTransparencyAtStartup();
        }

        /// <summary>
        /// Marks the form as closing before any work is queued; StopOtherBackgroundComponents
        /// repeats the flag and also invalidates pending requests.
        /// </summary>
        internal void StopBackgroundComponents(Action<BridgeResult> completed) {
            closingForExit = true;
            StopOtherBackgroundComponents(completed);
        }

        /// <summary>
        /// Stops the bridge background and taskbar transparency one after the other on a single
        /// pool thread, each under its own lock, so a running taskbar apply finishes before the
        /// taskbar is stopped.
        /// </summary>
        private void StopOtherBackgroundComponents(Action<BridgeResult> completed) {
            closingForExit = true;
            // Bumping both versions makes queued theme and taskbar work stale before the stop
            // calls run.
            Interlocked.Increment(ref themeRequestVersion);
            Interlocked.Increment(ref taskbarRequestVersion);
            applyTimer.Stop();
            ThreadPool.QueueUserWorkItem(delegate {
                BridgeResult result;
                try { lock (bridgeGate) { result = bridge.StopBackground(); } }
                catch (Exception ex) { result = new BridgeResult(false, ex.Message); }
                BridgeResult taskbarResult;
                try { lock (taskbarGate) { taskbarResult = TaskbarTransparencyBridge.Stop(); } }
                catch (Exception ex) { taskbarResult = new BridgeResult(false, ex.Message); }
                bool success = result.Success && taskbarResult.Success;
                // Failure texts are joined with a space and trimmed: if only the taskbar stop
                // fails, the message is its text alone; if both fail, the bridge text comes first.
                string message = (result.Success ? "" : result.Message) + (taskbarResult.Success ? "" : " " + taskbarResult.Message);
                PostToUi(new MethodInvoker(delegate {
                    if (!success) {
                        // On failure the closing flag is cleared so the panel stays usable;
                        // completed receives the outcome on the UI thread.
                        closingForExit = false;
                    }
                    completed(new BridgeResult(success, success ? "所有组件已退出。" : message.Trim()));
                }));
            });
        }

        /// <summary>
        /// Converts the logical resize-band width to physical pixels for the current DPI.
        /// </summary>
        private int ResizeEdgePixels() {
            return ControlPanelDpi.Scale(new Size(ResizeEdgeLogicalPixels, 0), currentDpi).Width;
        }

        /// <summary>
        /// The fallback band exists only while the window is restored and the web surface is not
        /// ready; Padding is reassigned only when the width changes, avoiding needless relayout.
        /// </summary>
        private void UpdateNativeResizeFallback() {
            if (surface == null) { return; }
            int desired = WindowState == FormWindowState.Normal && !surface.IsReady ? ResizeEdgePixels() : 0;
            if (Padding.Left != desired) {
                Padding = new Padding(desired);
            }
        }

        /// <summary>
        /// Maps the page's edge names to Win32 hit-test codes; an unknown name yields 0, which
        /// BeginResize treats as nothing to do.
        /// </summary>
        private static int ResizeHitTest(string edge) {
            switch (edge) {
                case "left": return HtLeft;
                case "right": return HtRight;
                case "top": return HtTop;
                case "topLeft": return HtTopLeft;
                case "topRight": return HtTopRight;
                case "bottom": return HtBottom;
                case "bottomLeft": return HtBottomLeft;
                case "bottomRight": return HtBottomRight;
                default: return 0;
            }
        }

        /// <summary>
        /// Starts a native resize from an edge grab on the web page, the same way dragStart starts
        /// a move.
        /// </summary>
        private void BeginResize(string edge) {
            int hitTest = ResizeHitTest(edge);
            // Resizing is refused for unknown edges and for windows that are maximized, minimized,
            // hidden or have no handle.
            if (hitTest == 0 || WindowState != FormWindowState.Normal || !Visible || !IsHandleCreated) { return; }
            // Suppress the webview for the whole synchronous size loop; the
            // finally block restores it even if the drag ends abnormally.
            surface.SendResizeState(true);
            try {
                ReleaseCapture();
                // SendMessage returns only when Windows' sizing loop ends, which is why the
                // surface can be resumed right afterwards.
                SendMessage(Handle, WmNcLButtonDown, new IntPtr(hitTest), IntPtr.Zero);
            } finally {
                surface.SendResizeState(false);
            }
        }

        /// <summary>
        /// Before the web surface is ready, answers WM_NCHITTEST for points near the window edge so
        /// the bare padding band can be dragged to resize; once it is ready, the page drives
        /// resizing through resizeStart.
        /// </summary>
        private bool TryHandleNativeResizeHitTest(ref Message message) {
            if (message.Msg != WmNcHitTest || surface == null || surface.IsReady || WindowState != FormWindowState.Normal) {
                return false;
            }
            long packed = message.LParam.ToInt64();
            // LParam packs screen coordinates as two signed 16-bit words; casting to short keeps
            // negative values on monitors left of or above the primary.
            Point point = new Point(unchecked((short)(packed & 0xffff)), unchecked((short)((packed >> 16) & 0xffff)));
            Rectangle bounds = Bounds;
            if (!bounds.Contains(point)) {
                return false;
            }
            int edge = ResizeEdgePixels();
            int corner = ControlPanelDpi.Scale(new Size(ResizeCornerLogicalPixels, 0), currentDpi).Width;
            bool left = point.X - bounds.Left < edge;
            // Right and bottom use <= because Bounds.Right and Bounds.Bottom are exclusive: with
            // Right 1000 and an edge of 10, X 990 to 999 counts as right, the same ten-pixel width
            // as the left band.
            bool right = bounds.Right - point.X <= edge;
            bool top = point.Y - bounds.Top < edge;
            bool bottom = bounds.Bottom - point.Y <= edge;
            bool cornerLeft = point.X - bounds.Left < corner;
            bool cornerRight = bounds.Right - point.X <= corner;
            bool cornerTop = point.Y - bounds.Top < corner;
            bool cornerBottom = bounds.Bottom - point.Y <= corner;
            int hit;
            // Corners are tested first and need the edge band on one side and the wider corner
            // band on the other. Example: with edge 10 and corner 20, a point 5 px below the top
            // and 15 px from the left is top and cornerLeft, so top-left.
            if ((top && cornerLeft) || (left && cornerTop)) { hit = HtTopLeft; }
            else if ((top && cornerRight) || (right && cornerTop)) { hit = HtTopRight; }
            else if ((bottom && cornerLeft) || (left && cornerBottom)) { hit = HtBottomLeft; }
            else if ((bottom && cornerRight) || (right && cornerBottom)) { hit = HtBottomRight; }
            else if (left) { hit = HtLeft; }
            else if (right) { hit = HtRight; }
            else if (top) { hit = HtTop; }
            else if (bottom) { hit = HtBottom; }
            else { return false; }
            message.Result = new IntPtr(hit);
            return true;
        }

        /// <summary>
        /// Handles WM_DPI_CHANGED: lets the base procedure apply Windows' suggested rectangle, then
        /// records the new DPI, rescales the minimum size and resize band, and for a restored
        /// window rescales the client proportionally.
        /// </summary>
        private bool TryHandleDpiResize(ref Message message) {
            if (message.Msg != WmDpiChanged) {
                return false;
            }
            Size oldClient = ClientSize;
            int oldDpi = currentDpi;
            // The low word of WParam holds the new DPI.
            int newDpi = unchecked((int)(message.WParam.ToInt64() & 0xffff));
            // Let WinForms adopt Windows' suggested nonclient rectangle for the
            // monitor crossed by the drag. Only then rebuild the logical client.
            base.WndProc(ref message);
            // DPI values outside 96 to 768, or unchanged ones, keep Windows' rectangle but skip
            // the rescale; the message still counts as handled.
            if (newDpi < 96 || newDpi > 768 || newDpi == oldDpi) {
                return true;
            }
            currentDpi = newDpi;
            MinimumSize = ControlPanelDpi.Scale(new Size(960, 600), newDpi);
            UpdateNativeResizeFallback();
            // Maximized and minimized windows keep the size Windows gives them; only a restored
            // window is rescaled.
            if (WindowState != FormWindowState.Normal) {
                return true;
            }
            // Example: a 1200 by 750 client moving from 96 to 144 DPI becomes 1800 by 1125, and
            // the window is then pulled back onto its screen.
            ResizeClientTo(new Size(
                (int)Math.Round(oldClient.Width * (double)newDpi / oldDpi),
                (int)Math.Round(oldClient.Height * (double)newDpi / oldDpi)));
            Location = ControlPanelDpi.KeepOnScreen(Screen.FromControl(this), Bounds);
            return true;
        }

        /// <summary>
        /// Startup application is non-interactive: no revert and a toast only on failure.
        /// </summary>
        internal void ApplyTaskbarTransparencyAtStartup() {
            ApplyTaskbarTransparency(settings.TaskbarTransparencyEnabled, false);
        }

        /// <summary>
        /// Flips the setting and saves it first, reverting the in-memory flag if the save throws,
        /// then applies the new value interactively.
        /// </summary>
        private void ToggleTaskbarTransparency() {
            bool previous = settings.TaskbarTransparencyEnabled;
            settings.TaskbarTransparencyEnabled = !previous;
            try { settings.Save(); }
            catch (Exception ex) {
                settings.TaskbarTransparencyEnabled = previous;
                RefreshStatus();
                surface.ShowToast("保存任务栏设置失败：" + ex.Message, true);
                return;
            }
            RefreshStatus();
            surface.ShowToast("正在切换任务栏外观…", false);
            ApplyTaskbarTransparency(settings.TaskbarTransparencyEnabled, true);
        }

        /// <summary>
        /// Applies transparency on a pool thread under taskbarGate; only the newest request reaches
        /// the bridge and its UI follow-up, and nothing starts once exit has begun.
        /// </summary>
        private void ApplyTaskbarTransparency(bool enabled, bool interactive) {
            if (closingForExit) { return; }
            int request = Interlocked.Increment(ref taskbarRequestVersion);
            ThreadPool.QueueUserWorkItem(delegate {
                BridgeResult result;
                lock (taskbarGate) {
                    if (closingForExit || request != Interlocked.CompareExchange(ref taskbarRequestVersion, 0, 0)) {
                        return;
                    }
                    try { result = TaskbarTransparencyBridge.Apply(enabled); }
                    catch (Exception ex) { result = new BridgeResult(false, ex.Message); }
                }
                PostToUi(new MethodInvoker(delegate {
                    if (request != taskbarRequestVersion) { return; }
                    // An interactive failure flips the saved setting back to the opposite of the
                    // requested value; if that save fails, its own toast replaces the failure
                    // toast.
                    if (!result.Success && interactive) {
                        settings.TaskbarTransparencyEnabled = !enabled;
                        try { settings.Save(); }
                        catch (Exception restoreError) {
                            surface.ShowToast("设置回退失败：" + restoreError.Message, true);
                            RefreshStatus();
                            return;
                        }
                        RefreshStatus();
                    }
                    // Interactive calls report both outcomes, while startup calls report only
                    // failures.
                    if (interactive || !result.Success) {
                        surface.ShowToast(result.Success ? result.Message : "任务栏切换失败：" + result.Message, !result.Success);
                    }
                }));
            });
        }

        /// <summary>
        /// Manual check: while an automatic check runs, the click upgrades it to a manual one and
        /// shows the checking status; any other busy state gets a wait toast.
        /// </summary>
        internal void CheckForUpdates() {
            if (updateBusy) {
                if (automaticCheckInProgress) {
                    manualCheckRequested = true;
                    SetUpdateStatusText("正在检查更新…");
                } else {
                    surface.ShowToast("更新任务正在进行，请稍候。", false);
                }
                return;
            }
            StartUpdateCheck(false, null);
        }

        /// <summary>
        /// Returns false without starting anything when a check or update is busy or no callback is
        /// given, so the caller knows no callback will arrive.
        /// </summary>
        internal bool CheckForUpdatesAutomatically(Action<bool, Version> onCompleted) {
            if (updateBusy || onCompleted == null) {
                return false;
            }
            StartUpdateCheck(true, onCompleted);
            return true;
        }

        /// <summary>
        /// Runs the update check on a pool thread; the UI follow-up decides between a quiet result
        /// for automatic checks and dialogs for manual ones, and updateBusy stays set until a
        /// result ends the flow.
        /// </summary>
        private void StartUpdateCheck(bool automatic, Action<bool, Version> onCompleted) {
            updateBusy = true;
            automaticCheckInProgress = automatic;
            manualCheckRequested = false;
            if (!automatic) {
                SetUpdateStatusText("正在检查更新…");
                surface.ShowToast("", false);
            }
            // The installed version is this assembly's version, read on the UI thread before the
            // worker starts.
            Version installedVersion = typeof(ControlPanelForm).Assembly.GetName().Version;
            ThreadPool.QueueUserWorkItem(delegate {
                OnlineUpdater updater = null;
                AvailableUpdate available = null;
                Exception failure = null;
                try {
                    updater = new OnlineUpdater(
                        new Uri("https://updates.example/shallow-sea/updates/latest.json"),
                        UpdateChannel.PublicKeyXml);
                    available = updater.Check(installedVersion);
                }
                catch (Exception ex) { failure = ex; }
                PostToUi(new MethodInvoker(delegate {
                    // A check is treated as manual when it was started manually or upgraded by a
                    // click during an automatic run.
                    bool manual = !automatic || manualCheckRequested;
                    automaticCheckInProgress = false;
                    manualCheckRequested = false;
                    // Purely automatic checks only set the status line and report success plus the
                    // found version, null when none was found or the check failed; no dialog is
                    // shown.
                    if (!manual) {
                        updateBusy = false;
                        if (failure == null && available != null) {
                            SetUpdateStatusText("发现新版本 · " + available.Version);
                        }
                        onCompleted(failure == null, failure == null && available != null ? available.Version : null);
                        return;
                    }
                    // An upgraded automatic check still reports to its caller, but with a null
                    // version because the user now handles the result through the dialogs below.
                    if (automatic) {
                        onCompleted(failure == null, null);
                    }
                    if (failure != null) {
                        ShowUpdateError("检查更新", failure);
                    }
                    else if (available == null) {
                        updateBusy = false;
                        // PublishedVersion is read only when no update was offered. Example:
                        // installed 2.1.0 against published 2.0.5 makes newerLocally true and
                        // selects the higher-than-online message.
                        Version published = updater.PublishedVersion;
                        bool newerLocally = published != null && installedVersion > published;
                        SetUpdateStatusText((newerLocally ? "当前版本高于线上版本 · " : "已是最新版本 · ") + installedVersion.ToString(3));
                        surface.ShowToast("", false);
                        ShowManualUpdateResult(installedVersion, published, newerLocally);
                    }
                    else {
                        SetUpdateStatusText("发现新版本 · " + available.Version);
                        // Confirming keeps updateBusy set through the download; cancelling clears
                        // it and records the cancel in the status line.
                        using (var prompt = new UpdateConfirmDialog(installedVersion, available)) {
                            if (prompt.ShowDialog(this) == DialogResult.OK) {
                                DownloadUpdate(updater, available);
                            } else {
                                updateBusy = false;
                                SetUpdateStatusText("本次更新已取消");
                                surface.ShowToast("已取消本次更新。", false);
                            }
                        }
                    }
                }));
            });
        }

        /// <summary>
        /// Downloads the offered installer on a pool thread, posting progress to the status line,
        /// then launches it.
        /// </summary>
        private void DownloadUpdate(OnlineUpdater updater, AvailableUpdate available) {
            SetUpdateStatusText("正在下载更新 · 0%");
            surface.ShowToast("", false);
            ThreadPool.QueueUserWorkItem(delegate {
                Exception failure = null;
                try {
                    int reportedPercent = -1;
                    string installerPath = updater.Download(available, delegate(long bytes, long total) {
                        // A non-positive total means the length is unknown, so no percentage is
                        // posted.
                        if (total <= 0) { return; }
                        // Percent is clamped to 0 to 100 and posted only when it rises: 512 of
                        // 2048 bytes gives 25, and further callbacks still at 25 post nothing.
                        int percent = (int)Math.Max(0, Math.Min(100, bytes * 100.0 / total));
                        if (percent <= reportedPercent) { return; }
                        reportedPercent = percent;
                        PostToUi(new MethodInvoker(delegate {
                            SetUpdateStatusText("正在下载更新 · " + percent + "%");
                        }));
                    });
                    PostToUi(new MethodInvoker(delegate {
                        SetUpdateStatusText("下载完成，正在启动安装程序…");
                    }));
                    // The installer is launched from the worker after the download-complete status
                    // has been posted.
                    updater.LaunchInstaller(installerPath);
                }
                catch (Exception ex) { failure = ex; }
                PostToUi(new MethodInvoker(delegate {
                    if (failure != null) {
                        ShowUpdateError("下载或安装更新", failure);
                    }
                    else {
                        SetUpdateStatusText("安装程序已启动");
                        surface.ShowToast("安装程序已启动，请按提示完成升级。", false);
                    }
                }));
            });
        }

        /// <summary>
        /// Clears updateBusy, records the failure in the status line and a toast, and shows a
        /// message box only while the panel is visible.
        /// </summary>
        private void ShowUpdateError(string action, Exception error) {
            updateBusy = false;
            SetUpdateStatusText(action + "失败");
            surface.ShowToast(action + "失败：" + error.Message, true);
            if (Visible) {
                MessageBox.Show(this, action + "失败。\r\n\r\n" + error.Message,
                    "浅海鱼群 · 更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Brings the panel up, restored and in front, before showing the up-to-date message box so
        /// it is not hidden behind other windows.
        /// </summary>
        private void ShowManualUpdateResult(Version installed, Version published, bool newerLocally) {
            if (!Visible) {
                Show();
            }
            if (WindowState == FormWindowState.Minimized) {
                WindowState = FormWindowState.Normal;
            }
            BringToFront();
            Activate();
            string publishedText = published == null ? "未知" : published.ToString(3);
            string message = "当前版本：" + installed.ToString(3) + "\r\n" +
                "线上版本：" + publishedText + "\r\n\r\n" +
                (newerLocally ? "你安装的版本高于线上发布版本，无需更新。" : "你已经在使用最新版本，无需更新。");
            MessageBox.Show(this, message, "浅海鱼群 · 检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Handles committed setting edits from the page; every other phase is ignored. Theme,
        /// clownfish, taskbar, click-feeding and city fields have their own paths before the
        /// generic fish and weather handling.
        /// </summary>
        private void OnPanelSettingRequested(object sender, PanelSettingRequestEventArgs e) {
            if (e.Phase != "commit") { return; }
            if (e.Field == "WallpaperTheme") {
                SelectTheme((int)e.Value);
                return;
            }
            // Enabling species 3 without the clownfish entitlement is refused and the page
            // re-rendered unchecked; disabling it always goes through.
            if (e.Field == "Species3Enabled" && (bool)e.Value && !license.AllowsClownfish()) {
                surface.ShowToast("手绘小丑鱼需先支付 ¥1 解锁，请在鱼群卡片中开通。", true);
                RefreshStatus();
                return;
            }
            if (e.Field == "TaskbarTransparencyEnabled") {
                // The toggle runs only when the committed value differs from the saved one, so a
                // repeated commit does not flip it back.
                if ((bool)e.Value != settings.TaskbarTransparencyEnabled) {
                    ToggleTaskbarTransparency();
                }
                return;
            }
            if (e.Field == "WallpaperClickFeedingEnabled") {
                SetClickFeeding((bool)e.Value);
                return;
            }
            // The three city fields are set and saved together; if saving fails all three are
            // restored so the query and its flags cannot disagree.
            if (e.Field == "WeatherCityQuery") {
                string previousQuery = settings.WeatherCityQuery;
                bool previousSaved = settings.WeatherCityUserSaved;
                bool previousPending = settings.WeatherCitySyncPending;
                settings.WeatherCityQuery = (string)e.Value;
                settings.WeatherCityUserSaved = true;
                settings.WeatherCitySyncPending = true;
                if (!SaveCitySettings()) {
                    settings.WeatherCityQuery = previousQuery;
                    settings.WeatherCityUserSaved = previousSaved;
                    settings.WeatherCitySyncPending = previousPending;
                    RefreshStatus();
                }
                return;
            }
            // The first switch records the old value and rejects unknown fields before anything
            // changes; the second assigns the new value. Each field expects e.Value boxed as
            // exactly the type unboxed here.
            object previous; bool weatherIsActivationSensitive, ok;
            switch (e.Field) {
                case "FishCount": previous = settings.FishCount; break;
                case "FishSpeed": previous = settings.FishSpeed; break;
                case "FrameRateMode": previous = settings.FrameRateMode; break;
                case "Species0Enabled": previous = settings.Species0Enabled; break;
                case "Species1Enabled": previous = settings.Species1Enabled; break;
                case "Species2Enabled": previous = settings.Species2Enabled; break;
                case "Species3Enabled": previous = settings.Species3Enabled; break;
                case "Species4Enabled": previous = settings.Species4Enabled; break;
                case "Species5Enabled": previous = settings.Species5Enabled; break;
                case "Species6Enabled": previous = settings.Species6Enabled; break;
                case "Species7Enabled": previous = settings.Species7Enabled; break;
                case "Species8Enabled": previous = settings.Species8Enabled; break;
                case "Species9Enabled": previous = settings.Species9Enabled; break;
                case "Species0Speed": previous = settings.Species0Speed; break;
                case "Species1Speed": previous = settings.Species1Speed; break;
                case "Species2Speed": previous = settings.Species2Speed; break;
                case "Species3Speed": previous = settings.Species3Speed; break;
                case "Species4Speed": previous = settings.Species4Speed; break;
                case "Species5Speed": previous = settings.Species5Speed; break;
                case "Species6Speed": previous = settings.Species6Speed; break;
                case "Species7Speed": previous = settings.Species7Speed; break;
                case "Species8Speed": previous = settings.Species8Speed; break;
                case "Species9Speed": previous = settings.Species9Speed; break;
                case "WaveMode": previous = settings.WaveMode; break;
                case "SeaWaveStrength": previous = settings.SeaWaveStrength; break;
                case "WeatherCardVisible": previous = settings.WeatherCardVisible; break;
                default: return;
            }
            // Wave mode, sea-wave strength and weather-card visibility go through the weather
            // save, and only WaveMode requests the mode-apply flag; every other field goes through
            // the fish save.
            weatherIsActivationSensitive = e.Field == "WaveMode" || e.Field == "SeaWaveStrength" || e.Field == "WeatherCardVisible";
            switch (e.Field) {
                case "FishCount": settings.FishCount = (int)e.Value; break;
                case "FishSpeed": settings.FishSpeed = (double)e.Value; break;
                case "FrameRateMode": settings.FrameRateMode = (int)e.Value; break;
                case "Species0Enabled": settings.Species0Enabled = (bool)e.Value; break;
                case "Species1Enabled": settings.Species1Enabled = (bool)e.Value; break;
                case "Species2Enabled": settings.Species2Enabled = (bool)e.Value; break;
                case "Species3Enabled": settings.Species3Enabled = (bool)e.Value; break;
                case "Species4Enabled": settings.Species4Enabled = (bool)e.Value; break;
                case "Species5Enabled": settings.Species5Enabled = (bool)e.Value; break;
                case "Species6Enabled": settings.Species6Enabled = (bool)e.Value; break;
                case "Species7Enabled": settings.Species7Enabled = (bool)e.Value; break;
                case "Species8Enabled": settings.Species8Enabled = (bool)e.Value; break;
                case "Species9Enabled": settings.Species9Enabled = (bool)e.Value; break;
                case "Species0Speed": settings.Species0Speed = (double)e.Value; break;
                case "Species1Speed": settings.Species1Speed = (double)e.Value; break;
                case "Species2Speed": settings.Species2Speed = (double)e.Value; break;
                case "Species3Speed": settings.Species3Speed = (double)e.Value; break;
                case "Species4Speed": settings.Species4Speed = (double)e.Value; break;
                case "Species5Speed": settings.Species5Speed = (double)e.Value; break;
                case "Species6Speed": settings.Species6Speed = (double)e.Value; break;
                case "Species7Speed": settings.Species7Speed = (double)e.Value; break;
                case "Species8Speed": settings.Species8Speed = (double)e.Value; break;
                case "Species9Speed": settings.Species9Speed = (double)e.Value; break;
                case "WaveMode": settings.WaveMode = (int)e.Value; break;
                case "SeaWaveStrength": settings.SeaWaveStrength = (double)e.Value; break;
                case "WeatherCardVisible": settings.WeatherCardVisible = (bool)e.Value; break;
                default: return;
            }
            ok = weatherIsActivationSensitive ? SaveWaveSettings(e.Field == "WaveMode") : SaveFishSettings();
            // On a failed save the field gets its previous value back and the page is refreshed to
            // show it.
            if (!ok) {
                RestoreSetting(e.Field, previous);
                RefreshStatus();
            }
        }

        /// <summary>
        /// Reverses the assignment switch; previous values were boxed from the same properties, so
        /// the casts match, and unknown fields are ignored.
        /// </summary>
        private void RestoreSetting(string field, object value) {
            switch (field) {
                case "FishCount": settings.FishCount = (int)value; break;
                case "FishSpeed": settings.FishSpeed = (double)value; break;
                case "FrameRateMode": settings.FrameRateMode = (int)value; break;
                case "Species0Enabled": settings.Species0Enabled = (bool)value; break;
                case "Species1Enabled": settings.Species1Enabled = (bool)value; break;
                case "Species2Enabled": settings.Species2Enabled = (bool)value; break;
                case "Species3Enabled": settings.Species3Enabled = (bool)value; break;
                case "Species4Enabled": settings.Species4Enabled = (bool)value; break;
                case "Species5Enabled": settings.Species5Enabled = (bool)value; break;
                case "Species6Enabled": settings.Species6Enabled = (bool)value; break;
                case "Species7Enabled": settings.Species7Enabled = (bool)value; break;
                case "Species8Enabled": settings.Species8Enabled = (bool)value; break;
                case "Species9Enabled": settings.Species9Enabled = (bool)value; break;
                case "Species0Speed": settings.Species0Speed = (double)value; break;
                case "Species1Speed": settings.Species1Speed = (double)value; break;
                case "Species2Speed": settings.Species2Speed = (double)value; break;
                case "Species3Speed": settings.Species3Speed = (double)value; break;
                case "Species4Speed": settings.Species4Speed = (double)value; break;
                case "Species5Speed": settings.Species5Speed = (double)value; break;
                case "Species6Speed": settings.Species6Speed = (double)value; break;
                case "Species7Speed": settings.Species7Speed = (double)value; break;
                case "Species8Speed": settings.Species8Speed = (double)value; break;
                case "Species9Speed": settings.Species9Speed = (double)value; break;
                case "WaveMode": settings.WaveMode = (int)value; break;
                case "SeaWaveStrength": settings.SeaWaveStrength = (double)value; break;
                case "WeatherCardVisible": settings.WeatherCardVisible = (bool)value; break;
            }
        }

        /// <summary>
        /// Sets DWM corner rounding and border colour for the current window state; a cache of
        /// handle and maximized state turns repeated resize messages into no-ops.
        /// </summary>
        private void UpdateWindowRegion() {
            if (!IsHandleCreated) {
                return;
            }
            IntPtr currentHandle = Handle;
            bool maximized = WindowState == FormWindowState.Maximized;
            // WinForms recalculates maximized Screen.WorkingArea bounds during
            // native size messages, after the synchronous OnResize handler has
            // already returned. Coalesce the resulting computed-size/z-order
            // sequence into idempotent DWM calls; never create or publish a
            // Region for a panel-sized rounded rectangle.
            if (configuredWindowHandle == currentHandle
                && configuredMaximized == maximized
                && configuredMaximized.HasValue && Region == null) {
                return;
            }
            // Any window Region is removed and disposed, leaving the outline to DWM's rounding.
            Region previous = Region;
            if (previous != null) {
                Region = null;
                previous.Dispose();
            }
            configuredWindowHandle = currentHandle;
            configuredMaximized = maximized;
            // Maximized windows get square corners and no border; restored windows get rounded
            // corners and the soft border colour.
            int cornerPreference = maximized ? DwmCornerDoNotRound : DwmCornerRound;
            try {
                DwmSetWindowAttribute(currentHandle, DwmWindowCornerPreference, ref cornerPreference, sizeof(int));
                int borderColor = maximized ? DwmColorNone : DwmBorderSoft;
                DwmSetWindowAttribute(currentHandle, DwmBorderColor, ref borderColor, sizeof(int));
            }
            catch (DllNotFoundException) {
            }
            catch (EntryPointNotFoundException) {
            }
        }

        /// <summary>
        /// Style bits OR-ed into CreateParams so the borderless form is still created with a
        /// caption and a sizing frame.
        /// </summary>
        private const int WsCaption = 0x00C00000, WsThickFrame = 0x00040000;
        private const int WmNcCalcSize = 0x0083;
        /// <summary>
        /// Private message numbers that other code can post to this window's handle; WndProc turns
        /// them into ExternalShowRequested and ExternalExitRequested.
        /// </summary>
        internal const uint ShowPanelMessage = 0x8001;
        internal const uint ExitMessage = 0x8002;
        /// <summary>
        /// Win32 message and hit-test codes used by the move, resize and DPI handling.
        /// </summary>
        private const int WmNcLButtonDown = 0x00A1, HtCaption = 2, WmNcHitTest = 0x0084, WmDpiChanged = 0x02E0;
        private const int HtLeft = 10, HtRight = 11, HtTop = 12, HtTopLeft = 13, HtTopRight = 14;
        private const int HtBottom = 15, HtBottomLeft = 16, HtBottomRight = 17;
        /// <summary>
        /// Widths of the resize edge band and the larger corner band in logical pixels, scaled
        /// through currentDpi before use.
        /// </summary>
        private const int ResizeEdgeLogicalPixels = 10, ResizeCornerLogicalPixels = 20;

        /// <summary>
        /// Used in non-client sizing to tell a maximized window from the native handle in the
        /// message.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr window);
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int valueSize);
        /// <summary>
        /// DWM attribute identifiers for corner preference and border colour, followed by the
        /// values written to them.
        /// </summary>
        private const int DwmWindowCornerPreference = 33, DwmBorderColor = 34;
        private const int DwmCornerDoNotRound = 1, DwmCornerRound = 2, DwmColorNone = unchecked((int)0xfffffffe);
        private const int DwmBorderSoft = 0x00ece8dc;

        /// <summary>
        /// Retries a pending city sync: first tick after 15 s, then every 60 s, and only when no
        /// apply is running or scheduled and the wallpaper is active on the primary display.
        /// </summary>
        private void InitializeCitySync() {
            citySyncTimer = new Timer { Interval = 15000 };
            citySyncTimer.Tick += delegate {
                citySyncTimer.Interval = 60000;
                if (closingForExit || !settings.WeatherCitySyncPending || applying || applyTimer.Enabled) {
                    return;
                }
                try {
                    // A failed activity query is treated like an inactive wallpaper and skips this
                    // tick.
                    if (!bridge.IsWallpaperActiveOnPrimary()) {
                        return;
                    }
                }
                catch {
                    return;
                }
                // Marking the run as automatic makes OnApplyTimer suppress its toast unless fish
                // or wave changes ride along.
                automaticCitySync = true;
                applyTimer.Start();
            };
            citySyncTimer.Start();
            // A city still pending from an earlier run is queued straight away through the
            // debounce instead of waiting for the first tick.
            if (settings.WeatherCitySyncPending) {
                automaticCitySync = true;
                applyTimer.Start();
            }
        }

        /// <summary>
        /// Saves the city and schedules it through the debounce; clearing automaticCitySync makes
        /// this user-triggered apply show its result toast.
        /// </summary>
        private bool SaveCitySettings() {
            try {
                settings.Save();
                automaticCitySync = false;
                RefreshStatus();
                surface.ShowToast("城市已保存在本机，正在同步到壁纸…", false);
                applyTimer.Stop();
                applyTimer.Start();
                return true;
            }
            catch (Exception ex) {
                surface.ShowToast("保存城市失败：" + ex.Message, true);
                return false;
            }
        }

        private void DisposeCitySync() {
            if (citySyncTimer != null) {
                citySyncTimer.Dispose();
            }
        }

        /// <summary>
        /// The extra caption and sizing-frame styles give Windows a normal sizable window to
        /// manage; TryHandleNonClientSize then hands almost all of it to the client area.
        /// </summary>
        protected override CreateParams CreateParams {
            get {
                var createParameters = base.CreateParams;
                createParameters.Style |= WsCaption | WsThickFrame;
                return createParameters;
            }
        }

        /// <summary>
        /// Handles WM_NCCALCSIZE: reads the first RECT at LParam as four 4-byte integers, rewrites
        /// it as the client rectangle and returns 0, so nearly no non-client frame is drawn.
        /// </summary>
        private bool TryHandleNonClientSize(ref Message message) {
            if (message.Msg != WmNcCalcSize || message.LParam == IntPtr.Zero) {
                return false;
            }
            int left = Marshal.ReadInt32(message.LParam, 0);
            int top = Marshal.ReadInt32(message.LParam, 4);
            int right = Marshal.ReadInt32(message.LParam, 8);
            int bottom = Marshal.ReadInt32(message.LParam, 12);
            // Empty or inverted rectangles are left to the default handling.
            if (right <= left || bottom <= top) {
                return false;
            }
            // A maximized window's proposed rectangle is clamped to the monitor's working area so
            // no client area falls off screen or under the taskbar.
            if (IsZoomed(message.HWnd)) {
                Rectangle work = Screen.FromHandle(message.HWnd).WorkingArea;
                left = Math.Max(left, work.Left);
                top = Math.Max(top, work.Top);
                right = Math.Min(right, work.Right);
                bottom = Math.Min(bottom, work.Bottom);
                if (right <= left || bottom <= top) {
                    return false;
                }
            }
            else {
                // Shrink the client by one physical pixel on every side.
                if (right - left <= 2 || bottom - top <= 2) {
                    return false;
                }
                left += 1;
                top += 1;
                right -= 1;
                bottom -= 1;
            }
            Marshal.WriteInt32(message.LParam, 0, left);
            Marshal.WriteInt32(message.LParam, 4, top);
            Marshal.WriteInt32(message.LParam, 8, right);
            Marshal.WriteInt32(message.LParam, 12, bottom);
            message.Result = IntPtr.Zero;
            return true;
        }

        // The display-theme picker is a separate business surface: changing its
        // monitor target must not change playback/theme state for the currently
        // edited monitor and cannot trigger a global render/restart pass.
        private readonly object displayOperationGate = new object();
        /// <summary>
        /// Per-device operation counters for single-display theme and close requests, keyed by
        /// device name case-insensitively and guarded by displayOperationGate because pool threads
        /// read them.
        /// </summary>
        private readonly Dictionary<string, int> displayOperationVersions =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Increments the counter for a device and returns it; an unseen device starts from 0, so
        /// its first operation is 1.
        /// </summary>
        private int BeginDisplayOperation(string deviceName) {
            lock (displayOperationGate) {
                int previous;
                displayOperationVersions.TryGetValue(deviceName, out previous);
                displayOperationVersions[deviceName] = previous + 1;
                return previous + 1;
            }
        }

        /// <summary>
        /// True only when the given version is still the latest one started for that device.
        /// </summary>
        private bool IsCurrentDisplayOperation(string deviceName, int version) {
            int current;
            lock (displayOperationGate) {
                return displayOperationVersions.TryGetValue(deviceName, out current) && current == version;
            }
        }

        /// <summary>
        /// Applies a theme to one chosen display; the primary display is routed to SelectTheme, any
        /// other is handled here with rollback to its previous theme or wallpaper on failure.
        /// </summary>
        private void OnPanelDisplayThemeRequested(object sender, PanelDisplayThemeRequestEventArgs request) {
            if (!license.Allows(request.ThemeId)) {
                surface.ShowToast(request.ThemeId == 4 ? "四季森林仍在开发中。" : "玄岩珊瑚免费使用，请先注册或登录账号。", true);
                RefreshStatus();
                return;
            }
            LivelyDisplay requested = null;
            try {
                foreach (LivelyDisplay display in bridge.GetWallpaperDisplays()) {
                    if (display.Index == request.MonitorIndex
                        && string.Equals(display.DeviceName, request.DeviceName, StringComparison.OrdinalIgnoreCase)) {
                        requested = display;
                        break;
                    }
                }
            }
            catch { }
            // The display must match both index and device name and be targetable with a known
            // wallpaper state; a failed enumeration counts as no match.
            if (requested == null || !requested.CanTarget || !requested.WallpaperStateKnown) {
                surface.ShowToast("显示器已变化，请重试。", true);
                RefreshStatus();
                return;
            }
            if (requested.IsPrimary) {
                SelectTheme(request.ThemeId);
                return;
            }
            surface.ShowToast("正在将主题应用到所选显示器…", false);
            // A newer request for the same device makes this one stale; other devices are
            // unaffected.
            int operation = BeginDisplayOperation(request.DeviceName);
            ThreadPool.QueueUserWorkItem(delegate {
                BridgeResult result;
                try { lock (bridgeGate) {
                    if (closingForExit || !IsCurrentDisplayOperation(request.DeviceName, operation)) { return; }
                    LivelyDisplay current = null;
                    foreach (LivelyDisplay display in bridge.GetWallpaperDisplays()) {
                        if (display.Index == request.MonitorIndex
                            && string.Equals(display.DeviceName, request.DeviceName, StringComparison.OrdinalIgnoreCase)) { current = display; break; }
                    }
                    // The display is looked up again under the lock because monitors can change
                    // between the click and the worker.
                    if (current == null || !current.CanTarget || current.IsPrimary || !current.WallpaperStateKnown) {
                        result = new BridgeResult(false, "显示器已变化，请重试。");
                    }
                    else if (current.IsWallpaperActive && current.ThemeId < 0) {
                        result = new BridgeResult(false, "无法确认此屏原有主题，请稍后重试。");
                    }
                    else {
                        // The original path, theme and active state are recorded for rollback
                        // before anything changes.
                        string originalPath = current.CurrentWallpaperPath;
                        int originalTheme = current.ThemeId;
                        bool wasActive = current.IsWallpaperActive;
                        bool sessionStarted = false;
                        try {
                            if (!license.Allows(request.ThemeId)) { result = new BridgeResult(false, "主题授权已变化，请刷新后重试。"); }
                            else {
                                // sessionStarted is set before the first bridge call, so any later
                                // failure, including an exception, triggers rollback, while a
                                // license refusal does not.
                                sessionStarted = true;
                                result = wasActive ? new BridgeResult(true, "壁纸已启用。") : bridge.ActivateWallpaperOnDisplay(request.MonitorIndex);
                                if (result.Success) { result = bridge.ApplyLicenseLease(license.ActiveToken(), request.MonitorIndex); }
                                if (result.Success) { result = bridge.ApplyWallpaperTheme(request.ThemeId, request.MonitorIndex); }
                                if (result.Success) { bridge.SyncReefExtension(license.ActiveToken()); }
                            }
                        }
                        catch (Exception ex) { result = new BridgeResult(false, ex.Message); }
                        if (sessionStarted && !result.Success) {
                            BridgeResult restore;
                            try {
                                // Rollback re-applies the original theme if the wallpaper was
                                // running, otherwise restores the original wallpaper path; a
                                // failed rollback is appended to the error message.
                                restore = wasActive ? bridge.ApplyWallpaperTheme(originalTheme, request.MonitorIndex)
                                                    : bridge.RestoreWallpaperOnDisplay(request.MonitorIndex, originalPath);
                            }
                            catch (Exception ex) { restore = new BridgeResult(false, ex.Message); }
                            if (!restore.Success) {
                                result = new BridgeResult(false, result.Message + "；恢复原壁纸失败：" + restore.Message);
                            }
                        }
                    }
                } }
                catch (Exception ex) { result = new BridgeResult(false, ex.Message); }
                PostToUi(new MethodInvoker(delegate {
                    if (!IsCurrentDisplayOperation(request.DeviceName, operation)) { return; }
                    surface.ShowToast(result.Success ? "所选显示器的主题已应用" : "应用失败：" + result.Message, !result.Success);
                    RefreshStatus();
                    // Success re-sends the fish settings through the debounce; weather settings
                    // are not re-sent on this path.
                    if (result.Success) {
                        fishApplyPending = true;
                        applyTimer.Stop(); applyTimer.Start();
                    }
                }));
            });
        }

        /// <summary>
        /// Turns the wallpaper off on one chosen display, checking again under the lock that the
        /// display still matches the one clicked.
        /// </summary>
        private void OnPanelDisplayCloseRequested(object sender, PanelDisplayCloseRequestEventArgs request) {
            LivelyDisplay target = null;
            try {
                foreach (LivelyDisplay display in bridge.GetWallpaperDisplays()) {
                    if (display.Index == request.MonitorIndex
                        && string.Equals(display.DeviceName, request.DeviceName, StringComparison.OrdinalIgnoreCase)) {
                        target = display; break;
                    }
                }
            }
            catch { }
            if (target == null || !target.CanTarget || !target.WallpaperStateKnown) {
                surface.ShowToast("显示器已变化，请重试。", true); RefreshStatus(); return;
            }
            // Closing the primary display bumps themeRequestVersion, cancelling pending primary
            // theme or activation work and letting a later one cancel this close; -1 disables that
            // check for other displays.
            int primaryVersion = target.IsPrimary ? Interlocked.Increment(ref themeRequestVersion) : -1;
            int operation = BeginDisplayOperation(request.DeviceName);
            surface.ShowToast("正在关闭所选显示器的浅海壁纸…", false);
            ThreadPool.QueueUserWorkItem(delegate {
                BridgeResult result;
                try { lock (bridgeGate) {
                    if (closingForExit || !IsCurrentDisplayOperation(request.DeviceName, operation)
                        || (primaryVersion >= 0 && primaryVersion != Interlocked.CompareExchange(ref themeRequestVersion, 0, 0))) { return; }
                    LivelyDisplay current = null;
                    foreach (LivelyDisplay display in bridge.GetWallpaperDisplays()) {
                        if (display.Index == request.MonitorIndex
                            && string.Equals(display.DeviceName, request.DeviceName, StringComparison.OrdinalIgnoreCase)) {
                            current = display; break;
                        }
                    }
                    // The close is refused if the display vanished, became untargetable, lost its
                    // known state or changed its primary flag since the click.
                    result = current == null || !current.CanTarget || !current.WallpaperStateKnown
                        || current.IsPrimary != target.IsPrimary
                        ? new BridgeResult(false, "显示器已变化，请重试。")
                        : bridge.DeactivateWallpaperOnDisplay(request.MonitorIndex, request.DeviceName);
                } }
                catch (Exception ex) { result = new BridgeResult(false, ex.Message); }
                PostToUi(new MethodInvoker(delegate {
                    if (!IsCurrentDisplayOperation(request.DeviceName, operation)
                        || (primaryVersion >= 0 && primaryVersion != Interlocked.CompareExchange(ref themeRequestVersion, 0, 0))) { return; }
                    surface.ShowToast(result.Success ? "已关闭所选显示器的浅海壁纸" : "关闭失败：" + result.Message, !result.Success);
                    RefreshStatus();
                }));
            });
        }

        /// <summary>
        /// Periodically makes sure the wallpaper receives input: first check after 5 s, then every
        /// 60 s, skipped during a feeding switch or an earlier repair.
        /// </summary>
        private void StartWeatherInputGuard() {
            weatherInputTimer = new Timer { Interval = 5000 };
            weatherInputTimer.Tick += delegate {
                weatherInputTimer.Interval = 60000;
                if (closingForExit || feedingSwitchInProgress || weatherInputRepairInProgress) {
                    return;
                }
                int mode;
                // Nothing is done when the mode cannot be read or already equals 1.
                if (!LivelyMouseInputBridge.TryReadMode(bridge, out mode) || mode == 1) {
                    return;
                }
                try {
                    if (!bridge.IsWallpaperActiveOnPrimary()) {
                        return;
                    }
                }
                catch {
                    return;
                }
                // The flag stops overlapping repairs until the posted follow-up clears it; the
                // repair runs under bridgeGate and only failures are toasted.
                weatherInputRepairInProgress = true;
                ThreadPool.QueueUserWorkItem(delegate {
                    BridgeResult result;
                    try { lock (bridgeGate) { result = closingForExit ? new BridgeResult(false, "控制面板正在退出。") : LivelyMouseInputBridge.EnsureWeatherInput(bridge); } }
                    catch (Exception ex) { result = new BridgeResult(false, ex.Message); }
                    PostToUi(new MethodInvoker(delegate {
                        weatherInputRepairInProgress = false;
                        if (!closingForExit && !result.Success) { surface.ShowToast(result.Message, true); }
                    }));
                });
            };
            weatherInputTimer.Start();
        }

        private void DisposeWeatherInputGuard() {
            if (weatherInputTimer != null) { weatherInputTimer.Dispose(); }
        }

        /// <summary>
        /// While a feeding switch is in flight the requested value is reported; otherwise the
        /// property is read, and an unreadable property counts as off.
        /// </summary>
        private bool CurrentClickFeedingState() {
            if (requestedFeedingState.HasValue) { return requestedFeedingState.Value; }
            bool enabled;
            return LivelyMouseInputBridge.TryReadFeedingProperty(bridge, out enabled) && enabled;
        }

        /// <summary>
        /// Turns click feeding on or off on a pool thread; a second request during a switch only
        /// re-renders the toggle, and an unreadable input mode is reported as an error.
        /// </summary>
        private void SetClickFeeding(bool enabled) {
            if (feedingSwitchInProgress) {
                RefreshStatus();
                return;
            }
            int mode;
            if (!LivelyMouseInputBridge.TryReadMode(bridge, out mode)) {
                RefreshStatus();
                surface.ShowToast("无法读取 Lively 的壁纸输入设置。", true);
                return;
            }
            bool current;
            // When the mode is 1 and the property already equals the request, nothing is sent.
            if (mode == 1
                && LivelyMouseInputBridge.TryReadFeedingProperty(bridge, out current)
                && current == enabled) {
                RefreshStatus();
                return;
            }
            feedingSwitchInProgress = true;
            // Showing the requested state immediately keeps the toggle steady until the bridge
            // answers; the follow-up clears it and shows the bridge message.
            requestedFeedingState = enabled;
            RefreshStatus();
            surface.ShowToast("正在切换投喂…", false);
            ThreadPool.QueueUserWorkItem(delegate {
                BridgeResult result;
                try { lock (bridgeGate) { result = closingForExit ? new BridgeResult(false, "控制面板正在退出。")
                        : LivelyMouseInputBridge.SetFeedingEnabled(bridge, enabled); } }
                catch (Exception ex) { result = new BridgeResult(false, ex.Message); }
                PostToUi(new MethodInvoker(delegate {
                    feedingSwitchInProgress = false;
                    requestedFeedingState = null;
                    RefreshStatus();
                    surface.ShowToast(result.Message, !result.Success);
                }));
            });
        }

        /// <summary>
        /// Sends a net cast to a chosen display; it needs a selected monitor and device, a catch
        /// server, and an input mode that can be read and is not 0.
        /// </summary>
        private void CastNet(int? monitorIndex, string deviceName, int netLevel, int cannonLevel) {
            if (!monitorIndex.HasValue || string.IsNullOrEmpty(deviceName)) {
                surface.ShowToast("请先选择正在运行浅海壁纸的屏幕。", true);
                return;
            }
            if (catchServer == null) {
                surface.ShowToast("桌面渔获服务未启动，请重启控制面板。", true);
                return;
            }
            int mode;
            if (!LivelyMouseInputBridge.TryReadMode(bridge, out mode)
                || mode == 0) {
                surface.ShowToast("请先开启“单击投喂”，桌面才能接收撒网操作。", true);
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate {
                BridgeResult result;
                try {
                    lock (bridgeGate) {
                        result = closingForExit
                            ? new BridgeResult(false, "控制面板正在退出。")
                            : bridge.CastNet(monitorIndex.Value, deviceName, netLevel, cannonLevel);
                    }
                } catch (Exception ex) {
                    result = new BridgeResult(false, ex.Message);
                }

                PostToUi(new MethodInvoker(delegate {
                    if (!result.Success) {
                        surface.ShowToast(result.Message, true);
                        return;
                    }
                    // Each successful call toggles desktopFishingActive rather than reading the
                    // state back; entering the mode minimizes the panel.
                    desktopFishingActive = !desktopFishingActive;
                    surface.SendDesktopFishingState(desktopFishingActive);
                    surface.ShowToast(desktopFishingActive
                        ? "已进入桌面捕鱼。重新打开控制面板可退出。"
                        : "已退出桌面捕鱼。", false);
                    if (desktopFishingActive) {
                        WindowState = FormWindowState.Minimized;
                    }
                }));
            });
        }

        private readonly DesktopSettings settings;
        private readonly LivelyBridge bridge;
        private readonly WebPanelSurface surface;
        private readonly FishingCatchServer catchServer;
        private readonly Timer applyTimer;
        /// <summary>
        /// Worker threads hold this lock around every bridge call, so bridge operations run one at
        /// a time; CloseWallpaperOnExit takes it too.
        /// </summary>
        private readonly object bridgeGate = new object();
        /// <summary>
        /// True from the moment an apply is queued until its UI follow-up runs; pendingApply
        /// records timer ticks that arrived during that span.
        /// </summary>
        private bool applying;
        private bool pendingApply;
        /// <summary>
        /// Set by saves and theme or display changes, consumed and cleared by OnApplyTimer.
        /// </summary>
        private bool fishApplyPending;
        private bool waveApplyPending;
        private bool waveModeApplyPending;
        private bool desktopFishingActive;
        private string updateStatusText = "";
        /// <summary>
        /// Read by pool threads to abandon work once exit has started; reset only when an exit step
        /// fails.
        /// </summary>
        private volatile bool closingForExit;
        /// <summary>
        /// Shared by SelectTheme, RunBridgeAction, primary-display closes, license enforcement and
        /// exit; each increment makes earlier primary work stale.
        /// </summary>
        private int themeRequestVersion;
        /// <summary>
        /// Last theme the bridge confirmed on the primary display; written from pool threads
        /// through Interlocked.
        /// </summary>
        private int confirmedWallpaperTheme;
        private Timer citySyncTimer;
        private Timer weatherInputTimer;
        private bool weatherInputRepairInProgress;
        /// <summary>
        /// True while the next apply was triggered by city retry rather than the user, which
        /// silences its toast.
        /// </summary>
        private bool automaticCitySync;

        private bool feedingSwitchInProgress;
        /// <summary>
        /// Non-null only while a feeding switch is in flight.
        /// </summary>
        private bool? requestedFeedingState;
        /// <summary>
        /// DPI all scaled sizes use; changes only on a valid WM_DPI_CHANGED.
        /// </summary>
        private int currentDpi;
        private bool initialSizeApplied;
        private LicenseClient license;
        private Timer licenseTimer;
        private bool licensingStarted;
        /// <summary>
        /// Set from the render-preview command-line flags; disables licensing start, wallpaper sync
        /// and license-driven saves.
        /// </summary>
        private bool licensePreviewOnly;
        /// <summary>
        /// Used as 0/1 flags through CompareExchange: licensingBusy for account and license
        /// requests, heartbeatBusy for heartbeats.
        /// </summary>
        private int licensingBusy;
        private int heartbeatBusy;
        /// <summary>
        /// Each wallpaper sync increments this so an older sync still waiting on the lock or
        /// sleeping gives way.
        /// </summary>
        private int licenseSyncVersion;
        /// <summary>
        /// MinValue makes the first refresh and heartbeat due immediately.
        /// </summary>
        private DateTime lastLicenseRefreshUtc = DateTime.MinValue;
        private DateTime lastHeartbeatUtc = DateTime.MinValue;
        /// <summary>
        /// Minimum gap between heartbeats, checked on the one-minute license timer, so the
        /// effective gap is two to three minutes.
        /// </summary>
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Last maximized state sent to the page; null until the first resize.
        /// </summary>
        private bool? announcedMaximized;
        /// <summary>
        /// Each taskbar apply or stop increments this so only the newest request reaches the
        /// taskbar bridge and its UI follow-up.
        /// </summary>
        private int taskbarRequestVersion;
        private readonly object taskbarGate = new object();
        /// <summary>
        /// updateBusy spans a whole check and download flow; the other two flags track an automatic
        /// check and a click that upgraded it.
        /// </summary>
        private bool updateBusy;
        private bool automaticCheckInProgress;
        private bool manualCheckRequested;
        /// <summary>
        /// Handle and maximized state last configured in DWM, used by UpdateWindowRegion to skip
        /// repeated work.
        /// </summary>
        private IntPtr configuredWindowHandle;
        private bool? configuredMaximized;
    }
}
