using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ShallowSeaControl
{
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
}
