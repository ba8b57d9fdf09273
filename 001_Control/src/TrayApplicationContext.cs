using System;
using System.IO;
using System.Windows.Forms;

namespace ShallowSeaControl
{
sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon tray;
    private readonly ContextMenuStrip menu;
    private readonly ControlPanelForm panel;
    private readonly FishingCatchServer catchServer;
    private readonly Timer updateTimer;
    private readonly AutomaticUpdatePolicy updatePolicy;
    private bool updateBalloonPending;
    private bool exiting;
    private bool exitCompleted;
    private PanelCloseDialog closeDialog;

    public TrayApplicationContext(bool background = false)
    {
        DesktopSettings settings = DesktopSettings.Load();
        LivelyBridge bridge = new LivelyBridge();
        FishingCatchServer server = null;
        try {
            server = new FishingCatchServer(FishingCatchServer.DefaultDataPath(), 27745);
            server.Start();
        } catch {
            if (server != null) { server.Dispose(); }
            server = null;
        }
        catchServer = server;
        panel = new ControlPanelForm(settings, bridge, catchServer);
        panel.FormClosing += new FormClosingEventHandler(OnPanelClosing);
        panel.ExternalShowRequested += delegate { ShowPanel(); };
        panel.ExternalExitRequested += delegate { ExitApplication(); };

        menu = new ContextMenuStrip();
        menu.Items.Add("打开控制面板", null, delegate { ShowPanel(); }).Name = "openPanel";
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("启用浅海壁纸", null, delegate {
            panel.ActivateWallpaperFromTray(delegate(BridgeResult result) {
                updateBalloonPending = false;
                tray.ShowBalloonTip(3500, "浅海鱼群", result.Message,
                    result.Success ? ToolTipIcon.Info : ToolTipIcon.Warning);
            });
        }).Name = "activateWallpaper";
        menu.Items.Add("检查更新", null, delegate {
            ShowPanel();
            panel.CheckForUpdates();
        }).Name = "checkForUpdates";
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出浅海鱼群", null, delegate { ExitApplication(); }).Name = "exitWallpaper";
        TrayMenuStyle.Apply(menu);

        tray = new NotifyIcon();
        tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        tray.Text = "浅海鱼群";
        tray.ContextMenuStrip = menu;
        tray.Visible = true;
        tray.DoubleClick += delegate { ShowPanel(); };
        tray.BalloonTipClicked += delegate {
            if (!updateBalloonPending) { return; }
            updateBalloonPending = false;
            ShowPanel();
            panel.CheckForUpdates();
        };

        updatePolicy = new AutomaticUpdatePolicy(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ShallowSeaWallpaper", "update-reminder.txt"));
        updateTimer = new Timer();
        updateTimer.Interval = 15000;
        updateTimer.Tick += delegate {
            updateTimer.Stop();
            updateTimer.Interval = 5 * 60 * 1000;
            updateTimer.Start();
            if (updatePolicy.ShouldCheck(DateTime.UtcNow)) {
                panel.CheckForUpdatesAutomatically(OnAutomaticUpdateCompleted);
            }
        };
        if (background) {
            PanelWindowVisibility.InitializeHidden(panel);
        } else {
            panel.Show();
            panel.Activate();
        }
        panel.StartBackgroundComponents();
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        updateTimer.Start();
    }

    private void OnDisplaySettingsChanged(object sender, EventArgs e)
    {
        if (!exiting) { panel.SyncReefExtensionAfterDisplayChange(); }
    }

    private void OnAutomaticUpdateCompleted(bool succeeded, Version version)
    {
        updatePolicy.RecordCheck(DateTime.UtcNow, succeeded);
        if (succeeded && version != null) { OnAutomaticUpdateAvailable(version); }
    }

    private void OnAutomaticUpdateAvailable(Version version)
    {
        if (exiting || !tray.Visible || !updatePolicy.ShouldNotify(version)) { return; }
        try {
            updateBalloonPending = true;
            tray.ShowBalloonTip(8000, "浅海鱼群 · 发现新版本",
                "版本 " + version + " 已发布，点击查看更新内容。", ToolTipIcon.Info);
            updatePolicy.RecordNotification(version);
        } catch (InvalidOperationException) {
            updateBalloonPending = false;
        }
    }

    private void ShowPanel()
    {
        if (exiting) { return; }
        PanelWindowVisibility.EnsureVisibleForUser(panel);
        panel.RefreshStatus();
        panel.BringToFront();
        panel.Activate();
    }

    private void OnPanelClosing(object sender, FormClosingEventArgs e)
    {
        if (exitCompleted) { return; }
        e.Cancel = true;
        if (exiting) { return; }
        if (e.CloseReason != CloseReason.UserClosing) {
            ExitApplication();
            return;
        }
        if (closeDialog != null) {
            closeDialog.Activate();
            return;
        }
        DialogResult result;
        using (PanelCloseDialog dialog = new PanelCloseDialog(ControlPanelDpi.ForScreen(Screen.FromControl(panel)))) {
            closeDialog = dialog;
            try { result = dialog.ShowDialog(panel); }
            finally { closeDialog = null; }
        }
        if (exiting || exitCompleted || panel.IsDisposed) { return; }
        if (result == DialogResult.OK) { panel.Hide(); }
        else if (result == DialogResult.Yes) { ExitApplication(); }
    }

    private void ExitApplication()
    {
        if (exiting) { return; }
        exiting = true;
        if (closeDialog != null) { closeDialog.Close(); }
        menu.Enabled = false;
        panel.Enabled = false;
        updateTimer.Stop();
        panel.StopBackgroundComponents(delegate(BridgeResult result) {
            if (!result.Success) {
                exiting = false;
                menu.Enabled = true;
                panel.Enabled = true;
                updateTimer.Start();
                updateBalloonPending = false;
                tray.ShowBalloonTip(6000, "浅海鱼群 · 退出未完成", result.Message, ToolTipIcon.Warning);
                return;
            }
            CompleteExit();
        });
    }

    private void CompleteExit()
    {
        exitCompleted = true;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        updateTimer.Dispose();
        tray.Visible = false;
        tray.Dispose();
        if (catchServer != null) { catchServer.Dispose(); }
        menu.Dispose();
        panel.Close();
        ExitThread();
    }
}
}
