/*
 * Runs the interactive setup: the user picks a folder, and a worker thread runs the offline
 * bootstrap while it reports progress. On failure the form shows a summary and the full details,
 * and sends a diagnostic report in the background. Worker threads change controls only through
 * BeginInvoke. The running flag blocks closing the window during an install. ExitCode stays 1
 * until a run finishes and then holds its result.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

sealed class SetupProgressForm : Form {
    internal static int ExitCode = 1;
    private readonly TextBox directory;
    private readonly Label status;
    private readonly Label failureSummary;
    private readonly TextBox details;
    private readonly Button copy;
    private readonly Label reportStatus;
    private readonly ProgressBar bar;
    private readonly Button install;
    private readonly Button browse;
    private bool running;
    internal SetupProgressForm() {
        Text = "安装浅海鱼群 " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        Font = new Font("Microsoft YaHei UI", 9F); AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96F, 96F);
        ClientSize = new Size(640, 480); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        Controls.Add(new Label { Left = 24, Top = 22, Width = 592, Height = 30, Text = "选择安装位置", Font = new Font(Font.FontFamily, 15F, FontStyle.Bold) });
        Controls.Add(new Label { Left = 24, Top = 62, Width = 592, Height = 24, Text = "安装时自动关闭并重启 Lively；失败时会发送脱敏诊断。" });
        directory = new TextBox { Left = 24, Top = 100, Width = 488, Text = SetupInstallLocation.DefaultPath(), AccessibleName = "安装目录" };
        browse = new Button { Left = 524, Top = 98, Width = 92, Height = 30, Text = "更改位置" };
        // A chosen folder gets ShallowSeaControl appended unless it already has that name, so
        // D:\Apps becomes D:\Apps\ShallowSeaControl.
        browse.Click += delegate {
            using (var dialog = new FolderBrowserDialog {
                    Description = "选择安装位置", SelectedPath = Directory.Exists(directory.Text) ? directory.Text : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ShowNewFolderButton = true }) { if (dialog.ShowDialog(this) == DialogResult.OK) directory.Text = String.Equals(Path.GetFileName(dialog.SelectedPath), "ShallowSeaControl", StringComparison.OrdinalIgnoreCase) ? dialog.SelectedPath : Path.Combine(dialog.SelectedPath, "ShallowSeaControl"); }
        };
        Controls.Add(new Label { Left = 24, Top = 144, Width = 592, Height = 52, Text = "新装的 Lively、壁纸库和面板缓存跟随所选位置。\r\nWindows 管理的运行库和应用包仍可能占用系统盘。" });
        status = new Label { Left = 24, Top = 204, Width = 592, Height = 28, Text = "准备就绪", Font = new Font(Font.FontFamily, 9F, FontStyle.Bold) };
        failureSummary = new Label { Left = 24, Top = 230, Width = 592, Height = 44, ForeColor = Color.Firebrick, Visible = false };
        details = new TextBox { Left = 24, Top = 238, Width = 592, Height = 156, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, BackColor = Color.White, AccessibleName = "安装详情", TabStop = true, Text = "安装前会分别检查所选安装盘和缺失系统组件所在盘。\r\n“安装预留”包含解压和临时文件，并非安装后的实际占用。\r\n系统临时目录：" + Path.GetTempPath() };
        bar = new ProgressBar { Left = 24, Top = 408, Width = 592, Height = 8 };
        copy = new Button { Left = 24, Top = 430, Width = 116, Height = 32, Text = "复制错误详情", Visible = false };
        copy.Click += delegate { try { Clipboard.SetText(details.Text); copy.Text = "已复制"; } catch { copy.Text = "请选择文字复制"; } };
        reportStatus = new Label { Left = 154, Top = 428, Width = 318, Height = 34, Text = "", Visible = false, AutoEllipsis = true };
        install = new Button { Left = 484, Top = 426, Width = 132, Height = 36, Text = "立即安装" };
        install.Click += delegate { BeginInstallation(); };
        Controls.AddRange(new Control[] { directory, browse, status, failureSummary, details, bar, copy, reportStatus, install });
        // When the window first appears, it is brought forward and focus moves from the path box
        // to the install button.
        AcceptButton = install; Shown += delegate { directory.SelectionStart = 0; directory.SelectionLength = 0; Activate(); BringToFront(); install.Focus(); };
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (running) e.Cancel = true; };
    }
    /// <summary>
    /// A path that fails Validate is shown and reported, and no thread is started. Otherwise the
    /// inputs are locked and the bootstrap runs on a background thread. On result 0 the form
    /// closes. Otherwise it shows the bootstrap's last error and unlocks the inputs for a retry.
    /// </summary>
    private void BeginInstallation() {
        string target;
        try { target = SetupInstallLocation.Validate(directory.Text); }
        catch (Exception error) { ShowFailure(error.Message); ReportFailure(error.Message); return; }
        directory.Text = target;
        running = true;
        directory.Enabled = browse.Enabled = install.Enabled = false;
        // Undoes the layout changes made by ShowFailure: details go back to top 238 with height
        // 156.
        install.Text = "安装中…"; copy.Visible = false; reportStatus.Visible = false; failureSummary.Visible = false; details.Top = 238; details.Height = 156; status.ForeColor = SystemColors.ControlText;
        status.Text = "正在检查安装位置与磁盘空间";
        // For D:\Apps\ShallowSeaControl this lists D:\Apps\ShallowSeaControl-Dependencies and
        // extraction drive D:\.
        details.Text = "控制面板：" + target + "\r\n新装依赖目标：" + Path.Combine(Path.GetDirectoryName(target), Path.GetFileName(target) + "-Dependencies") + "\r\n离线解压盘：" + Path.GetPathRoot(target) + "\r\n系统临时目录：" + Path.GetTempPath() + "\r\n缺少的运行库将单独检查空间；这些组件可能仍需安装到系统盘。";
        bar.Value = 0;
        new Thread(delegate() {
            int result = OfflineSetupBootstrap.Run(new string[0], UpdateProgress, target);
            ExitCode = result;
            BeginInvoke((Action)delegate {
                running = false;
                if (result == 0) Close(); else {
                    ShowFailure(OfflineSetupBootstrap.lastError);
                    ReportFailure(OfflineSetupBootstrap.lastError);
                    install.Text = "重试安装"; directory.Enabled = browse.Enabled = install.Enabled = true; bar.Value = 0;
                }
            });
        }) { IsBackground = true }.Start();
    }
    /// <summary>
    /// A blank message falls back to the details text. The send runs on a foreground thread, so the
    /// process stays alive until the upload ends, within the reporter's timeout.
    /// </summary>
    private void ReportFailure(string message) {
        if (String.IsNullOrWhiteSpace(message)) message = details.Text;
        reportStatus.Text = "正在发送安装诊断…"; reportStatus.Visible = true;
        new Thread(delegate() {
            string id = SetupErrorReporter.TrySend(message);
            // The window may close during the send. BeginInvoke can still throw
            // InvalidOperationException if the handle goes away after this check, and that is
            // caught below.
            if (IsDisposed || !IsHandleCreated) return;
            try {
                BeginInvoke((Action)delegate {
                    if (IsDisposed) return;
                    // The label shows only the first 12 of the 32 ID characters. The full ID is
                    // appended to the details, so copying includes it.
                    reportStatus.Text = id == null ? "诊断未送达，错误仍保存在本机" : "诊断已发送，编号：" + id.Substring(0, 12);
                    if (id != null) details.AppendText("\r\n诊断报告编号：" + id);
                });
            } catch (InvalidOperationException) { }
        }) { IsBackground = false }.Start();
    }
    /// <summary>
    /// A blank message is replaced with a fixed hint. The status names the failed step if there is
    /// one, and the red summary gives a one-line reason. Details move to top 278 with height 116,
    /// so the box still ends at 394.
    /// </summary>
    internal void ShowFailure(string message) {
        if (String.IsNullOrWhiteSpace(message)) message = "安装脚本没有返回错误详情，请重试或复制错误详情。";
        string step = FailureStep(message);
        status.Text = step == null ? "安装未完成" : "安装未完成：" + step;
        status.ForeColor = Color.Firebrick;
        failureSummary.Text = "原因：" + FailureReason(message);
        failureSummary.Visible = true; details.Top = 278; details.Height = 116;
        details.Text = message; details.SelectionStart = 0; details.SelectionLength = 0; details.ScrollToCaret(); copy.Text = "复制错误详情"; copy.Visible = true;
    }
    private static string FailureStep(string message) {
        foreach (string line in message.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)) {
            if (line.StartsWith("失败步骤：", StringComparison.Ordinal)) return line.Substring("失败步骤：".Length).Trim();
        }
        return null;
    }
    /// <summary>
    /// Skips blank lines and the step, log-path and exit-code lines. It returns the first remaining
    /// line, cut to 71 characters plus an ellipsis when longer than 72. A child-exit line is used
    /// only if no other line qualifies.
    /// </summary>
    private static string FailureReason(string message) {
        string childExit = null;
        foreach (string item in message.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)) {
            string line = item.Trim();
            if (line.Length == 0 || line.StartsWith("失败步骤：", StringComparison.Ordinal) || line.StartsWith("安装日志：", StringComparison.Ordinal) || line.StartsWith("安装脚本退出码：", StringComparison.Ordinal)) continue;
            if (line.StartsWith("自动配置失败（退出码", StringComparison.Ordinal)) { childExit = line; continue; }
            return line.Length <= 72 ? line : line.Substring(0, 71) + "…";
        }
        return childExit ?? "安装脚本没有返回具体原因，请复制完整错误详情。";
    }
    private void UpdateProgress(int value, string message) {
        if (IsDisposed) return;
        // The bar never moves back and is capped at 100. From 40, a value of 30 keeps 40, 120
        // gives 100, and a negative value changes nothing.
        BeginInvoke((Action)delegate { bar.Value = Math.Max(bar.Value, Math.Min(100, value)); status.Text = message; });
    }
}
