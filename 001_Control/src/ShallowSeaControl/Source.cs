using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ShallowSeaControl
{
sealed class SunsetActionEventArgs : EventArgs
{
    internal SunsetAction Action { get; private set; }
    internal int ThemeId { get; private set; }

    internal SunsetActionEventArgs(SunsetAction action, int themeId = -1) {
        Action = action;
        ThemeId = themeId;
    }
}

sealed class WaveSettingsEventArgs : EventArgs
{
    internal bool ApplyMode { get; private set; }

    internal WaveSettingsEventArgs(bool applyMode) { ApplyMode = applyMode; }
}
static class TaskbarTransparencyBridge
{
    private const int TimeoutMilliseconds = 30000;

    internal static BridgeResult Stop()
    {
        Apply(false);
        return TranslucentTbProcess.Stop();
    }

    internal static BridgeResult Apply(bool enabled)
    {
        string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "set-translucenttb.ps1");
        if (!File.Exists(script)) {
            return new BridgeResult(false, "缺少任务栏透明控制脚本。");
        }

        string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            @"WindowsPowerShell\v1.0\powershell.exe");
        if (!File.Exists(shell)) {
            return new BridgeResult(false, "未找到 Windows PowerShell。");
        }

        try {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = shell;
            info.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" -Mode " + (enabled ? "On" : "Off");
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info)) {
                if (process == null) {
                    return new BridgeResult(false, "无法运行任务栏透明控制脚本。");
                }

                StringBuilder output = new StringBuilder();
                StringBuilder error = new StringBuilder();
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                    if (e.Data != null) { lock (output) { output.AppendLine(e.Data); } }
                };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                    if (e.Data != null) { lock (error) { error.AppendLine(e.Data); } }
                };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (!process.WaitForExit(TimeoutMilliseconds)) {
                    process.Kill();
                    process.WaitForExit();
                    return new BridgeResult(false, "任务栏透明切换超时。");
                }
                process.WaitForExit();

                string outputText = output.ToString().Trim();
                string errorText = error.ToString().Trim();
                if (process.ExitCode != 0) {
                    return new BridgeResult(false, FirstLine(errorText.Length > 0 ? errorText : outputText));
                }
                return new BridgeResult(true, FirstLine(outputText.Length > 0 ? outputText : (enabled ? "任务栏已设为透明" : "任务栏已恢复默认外观")));
            }
        } catch (Exception ex) {
            return new BridgeResult(false, ex.Message);
        }
    }

    private static string FirstLine(string message)
    {
        int lineBreak = message.IndexOfAny(new char[] { '\r', '\n' });
        string line = lineBreak >= 0 ? message.Substring(0, lineBreak) : message;
        return line.Length > 100 ? line.Substring(0, 100) + "…" : line;
    }
}
sealed class ThemePage : Panel
{
    public ThemePage(LivelyBridge bridge)
    {
        BackColor = ControlPanelStyle.Background;
        Controls.Add(ControlPanelStyle.Label("主题", 0, 0, 500, 43, 23f, true, ControlPanelStyle.Text));
        Controls.Add(ControlPanelStyle.Label("为桌面选择喜欢的海洋场景", 2, 43, 680, 28, 10f, false, ControlPanelStyle.Muted));

        Panel heroCard = ControlPanelStyle.Card(0, 88, 340, 460);
        Controls.Add(heroCard);
        string thumbnailPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "thumbnail.png");
        if (File.Exists(thumbnailPath)) {
            heroCard.Controls.Add(new PictureBox {
                Left = 13, Top = 13, Width = 312, Height = 229,
                Image = ControlPanelStyle.LoadImage(thumbnailPath), SizeMode = PictureBoxSizeMode.Zoom
            });
        }
        heroCard.Controls.Add(ControlPanelStyle.Label("浅海鱼群", 17, 262, 255, 37, 17f, true, ControlPanelStyle.Text));
        heroCard.Controls.Add(ControlPanelStyle.Label("免费 · 已解锁", 17, 305, 260, 29, 10f, true, ControlPanelStyle.Sea));
        heroCard.Controls.Add(ControlPanelStyle.Label("实时天气、游鱼、珊瑚与柔和海浪", 17, 343, 300, 26, 9f, false, ControlPanelStyle.Muted));
        Button use = ControlPanelStyle.Button("使用此主题", 17, 391, 304, 45, true);
        use.Click += delegate {
            BridgeResult result = bridge.ActivateWallpaper();
            MessageBox.Show(this, result.Message, "浅海鱼群",
                MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        };
        heroCard.Controls.Add(use);

        Panel storeCard = ControlPanelStyle.Card(358, 88, 351, 460);
        Controls.Add(storeCard);
        storeCard.Controls.Add(ControlPanelStyle.Label("更多主题", 22, 24, 305, 38, 17f, true, ControlPanelStyle.Text));
        storeCard.Controls.Add(ControlPanelStyle.Label("主题商店尚无已上架内容。", 22, 74, 304, 33, 10f, false, ControlPanelStyle.Muted));
        storeCard.Controls.Add(ControlPanelStyle.Label("已购买的主题将显示在这里。", 22, 117, 304, 32, 10f, false, ControlPanelStyle.Muted));
        Panel divider = new Panel {
            Left = 22, Top = 190, Width = 303, Height = 1,
            BackColor = System.Drawing.Color.FromArgb(216, 232, 235)
        };
        storeCard.Controls.Add(divider);
        storeCard.Controls.Add(ControlPanelStyle.Label("当前可使用免费主题的全部功能。", 22, 215, 305, 51, 10f, false, ControlPanelStyle.Sea));
    }
}
static class TranslucentTbProcess
{
    private const uint WM_CLOSE = 0x0010;
    private const int ShutdownTimeoutMilliseconds = 10000;

    internal static BridgeResult Stop()
    {
        try {
            int sessionId = Process.GetCurrentProcess().SessionId;
            foreach (Process process in Process.GetProcessesByName("TranslucentTB")) {
                using (process) {
                    if (process.SessionId != sessionId || process.HasExited) {
                        continue;
                    }
                    IntPtr window = IntPtr.Zero;
                    bool posted = false;
                    while ((window = FindWindowEx(IntPtr.Zero, window, "TrayWindow", "TranslucentTB")) != IntPtr.Zero) {
                        uint owner;
                        GetWindowThreadProcessId(window, out owner);
                        if (owner == process.Id) {
                            posted = PostMessage(window, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                            break;
                        }
                    }
                    if (!process.HasExited && (!posted || !process.WaitForExit(ShutdownTimeoutMilliseconds))) {
                        return new BridgeResult(false, "透明任务栏组件尚未退出，请稍后重试。");
                    }
                }
            }
            return new BridgeResult(true, "透明任务栏组件已退出。");
        } catch (Exception exception) {
            return new BridgeResult(false, "关闭透明任务栏失败：" + exception.Message);
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string title);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
}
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
