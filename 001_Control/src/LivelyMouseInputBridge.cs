/*
 * Reads and changes two Lively settings: the input-forwarding mode in Settings.json and the
 * per-monitor enableFeeding property. Reads go straight to Lively's files and return false on any
 * exception. Mode changes go through an external .NET helper and feeding changes through Lively
 * commands, and each change is followed by checks of the resulting state. SetFeedingEnabled first
 * runs EnsureWeatherInput, which reads the mode with a strict token check and moves it to 1 when
 * needed. It then writes feeding only for monitors whose LivelyDisplay entries report known,
 * active and targetable state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ShallowSeaControl
{
    internal static class LivelyMouseInputBridge
    {
        /// <summary>
        /// Tokenizer for TryParseMode. It matches either a whole JSON string literal, honouring
        /// backslash escapes, or a single structural character, so braces and commas inside strings
        /// are never counted.
        /// </summary>
        private static readonly Regex JsonStructure = new Regex(
            "\"(?:\\\\.|[^\"\\\\])*\"|[{}\\[\\],]",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Anchored by \G at the end of a key token. It accepts whitespace, a colon and exactly one
        /// digit 0-2 followed by a comma or closing brace, so 1.0, 10, true or a quoted "1" all
        /// fail.
        /// </summary>
        private static readonly Regex InputModeValue = new Regex(
            "\\G\\s*:\\s*(?<value>[0-2])(?=\\s*[,}])",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns false with mode -1 when the bridge is null, Settings.json cannot be read or
        /// TryParseMode rejects the text.
        /// </summary>
        internal static bool TryReadMode(LivelyBridge bridge, out int mode)
        {
            mode = -1;
            if (bridge == null) { return false; }
            try
            {
                var path = Path.Combine(bridge.SettingsDirectory, "Settings.json");
                return TryParseMode(File.ReadAllText(path, Encoding.UTF8), out mode);
            }
            catch { return false; }
        }

        /// <summary>
        /// Succeeds only when every monitor chosen by FeedingMonitors reads the same value. Monitor
        /// 1 true and monitor 2 false returns false, as do an empty selection and any unreadable
        /// monitor.
        /// </summary>
        internal static bool TryReadFeedingProperty(LivelyBridge bridge, out bool enabled)
        {
            enabled = false;
            if (bridge == null) { return false; }
            try
            {
                var monitors = FeedingMonitors(bridge);
                if (monitors == null || monitors.Count == 0) { return false; }
                bool? shared = null;
                foreach (int monitor in monitors)
                {
                    bool value;
                    if (!TryReadFeedingProperty(bridge, monitor, out value)) { return false; }
                    if (shared != null && shared.Value != value) { return false; }
                    shared = value;
                }
                enabled = shared.Value;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Prefers the per-monitor save file in the library two directory levels above the
        /// wallpaper folder, falling back to the wallpaper's own LivelyProperties.json. A missing
        /// enableFeeding key throws, which is reported as false.
        /// </summary>
        private static bool TryReadFeedingProperty(LivelyBridge bridge, int monitorIndex, out bool enabled)
        {
            enabled = false;
            try
            {
                var source = bridge.WallpaperDirectory;
                if (source == null) { return false; }
                var library = Directory.GetParent(Directory.GetParent(source).FullName).FullName;
                var monitorStore = Path.Combine(library, "SaveData", "wpdata", Path.GetFileName(source), monitorIndex.ToString(), "LivelyProperties.json");
                var properties = File.Exists(monitorStore)
                    ? monitorStore
                    : Path.Combine(source, "LivelyProperties.json");
                var serializer = new JavaScriptSerializer();
                var root = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(properties, Encoding.UTF8));
                var setting = root["enableFeeding"] as Dictionary<string, object>;
                if (setting == null || !setting.ContainsKey("value")) { return false; }
                enabled = Convert.ToBoolean(setting["value"]);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Collects the 1-based indexes of displays with known, active wallpaper state. It returns
        /// null if any of them is not targetable, so callers refuse to write instead of silently
        /// skipping that screen.
        /// </summary>
        private static List<int> FeedingMonitors(LivelyBridge bridge)
        {
            var monitors = new List<int>();
            foreach (LivelyDisplay display in bridge.GetWallpaperDisplays())
            {
                if (!display.WallpaperStateKnown || !display.IsWallpaperActive) { continue; }
                if (!display.CanTarget) { return null; }
                monitors.Add(display.Index);
            }
            return monitors;
        }

        /// <summary>
        /// Installation, running process and primary-screen wallpaper are checked before
        /// EnsureWeatherInput may change the input mode. A feeding value that already matches
        /// returns success without issuing commands.
        /// </summary>
        internal static BridgeResult SetFeedingEnabled(LivelyBridge bridge, bool enabled)
        {
            if (bridge == null || !bridge.IsInstalled)
                return new BridgeResult(false, "Lively 未安装。");
            if (!bridge.IsRunning)
                return new BridgeResult(false, "Lively 未运行，请先启用壁纸。");
            if (!bridge.IsWallpaperActiveOnPrimary())
                return new BridgeResult(false, "请先在主屏幕启用浅海壁纸。");
            var currentInput = EnsureWeatherInput(bridge);
            if (!currentInput.Success) { return currentInput; }
            bool current;
            if (TryReadFeedingProperty(bridge, out current) && current == enabled)
                return new BridgeResult(true, enabled ? "单击投喂已开启，天气设置可点击。" : "单击投喂已关闭，天气设置仍可点击。");
            return SetFeedingProperty(bridge, enabled);
        }

        /// <summary>
        /// In mode 0, enableFeeding=false is written on all selected monitors before the mode is
        /// switched, and a failed write leaves the mode unchanged. Any mode other than 1 is passed
        /// to SetInputMode as the expected current value.
        /// </summary>
        internal static BridgeResult EnsureWeatherInput(LivelyBridge bridge)
        {
            if (bridge == null || !bridge.IsInstalled || !bridge.IsRunning)
                return new BridgeResult(false, "Lively 未运行，无法启用天气卡点击。");
            if (!bridge.IsWallpaperActiveOnPrimary())
                return new BridgeResult(false, "主屏幕浅海壁纸尚未运行。");

            int mode;
            if (!TryReadMode(bridge, out mode))
                return new BridgeResult(false, "无法读取 Lively 的壁纸输入设置。");
            if (mode == 0)
            {
                var disabledFeeding = SetFeedingProperty(bridge, false);
                if (!disabledFeeding.Success) { return disabledFeeding; }
            }
            if (mode != 1)
                return SetInputMode(bridge, mode, 1);
            return new BridgeResult(true, "天气卡点击已启用。");
        }

        private static bool TryParseMode(string json, out int mode)
        {
            System.Text.RegularExpressions.Group ignored;
            bool ignoredEmpty;
            return TryParseMode(json, out mode, out ignored, out ignoredEmpty);
        }

        /// <summary>
        /// Accepts only a JSON object whose top-level InputForward, if present, appears once as a
        /// key with a bare integer 0-2. modeValue receives the regex group holding that digit, and
        /// empty reports a root with no members.
        /// </summary>
        private static bool TryParseMode(string json, out int mode, out Group modeValue, out bool empty)
        {
            mode = -1;
            modeValue = null;
            empty = false;
            if (string.IsNullOrEmpty(json)) { return false; }

            try
            {
                var serializer = new JavaScriptSerializer();
                var root = serializer.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null) { return false; }

                int depth = 0;
                int count = 0;
                int topLevelItems = 0;
                // depth counts open braces and brackets, so depth 1 is directly inside the root
                // object; strings at other depths are skipped.
                foreach (Match token in JsonStructure.Matches(json))
                {
                    string value = token.Value;
                    if (value[0] == '"')
                    {
                        if (depth != 1 || serializer.Deserialize<string>(value) != "InputForward")
                            continue;
                        int cursor = token.Index + token.Length;
                        int probe = cursor;
                        while (probe < json.Length && char.IsWhiteSpace(json[probe]))
                            probe++;
                        // A string not followed by a colon is a value rather than a key and is
                        // ignored.
                        if (probe == json.Length || json[probe] != ':')
                            continue;
                        // A second top-level InputForward key rejects the whole file.
                        if (++count != 1) { return false; }
                        Match assignedValue = InputModeValue.Match(json, cursor);
                        if (!assignedValue.Success) { return false; }
                        modeValue = assignedValue.Groups["value"];
                    }
                    else if (value == ",")
                    {
                        if (depth == 1) { topLevelItems++; }
                    }
                    else
                    {
                        depth += value == "{" || value == "[" ? 1 : -1;
                    }
                }

                empty = root.Count == 0;
                // Top-level commas plus one must equal the parsed member count; {"a":1,"b":2} has
                // one comma and two members. Text where the two disagree is rejected.
                if (!empty && topLevelItems + 1 != root.Count) { return false; }
                if (!root.ContainsKey("InputForward"))
                {
                    // Existing Lively settings do not all serialize the
                    // default InputForward=1 value. Absence is therefore a
                    // definite default Mouse setting, not an unread state.
                    // Keep this missing-member contract exclusive: any
                    // explicit InputForward must be an exact integer value in
                    // the closed 0..2 domain before it can be trusted.
                    if (count != 0) { return false; }
                    mode = 1;
                    return true;
                }
                if (count != 1 || modeValue == null)
                    return false;
                // The deserialized value must also be an int, in agreement with the digit the
                // regex captured.
                if (!(root["InputForward"] is int)) { return false; }
                // Converts the captured character directly, e.g. '2' - '0' = 2.
                mode = modeValue.Value[0] - '0';
                return true;
            }
            catch { return false; }
        }

        private static string ReplaceMode(string json, int mode)
        {
            int ignored;
            Group current;
            bool empty;
            if (mode < 0 || mode > 2 || !TryParseMode(json, out ignored, out current, out empty))
                throw new InvalidOperationException("Lively 输入设置格式无效。");
            if (current != null)
                return json.Substring(0, current.Index) + mode + json.Substring(current.Index + current.Length);

            int close = json.LastIndexOf('}');
            return json.Substring(0, close) + (empty ? "" : ",") + "\"InputForward\": " + mode + json.Substring(close);
        }

        /// <summary>
        /// Runs LivelyInputRuntime.dll from the application folder under dotnet.exe, taken from
        /// Program Files or else DOTNET_ROOT, with arguments set &lt;expected&gt; &lt;target&gt;
        /// &lt;Lively folder&gt;. It succeeds only on exit code 0 within 8 seconds; on timeout the
        /// process is killed and the change is reported unconfirmed.
        /// </summary>
        private static BridgeResult SetInputMode(LivelyBridge bridge, int expected, int target)
        {
            var helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LivelyInputRuntime.dll");
            if (!File.Exists(helper))
                return new BridgeResult(false, "缺少运行时输入组件，请重新安装控制面板。");

            var dotNet = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "dotnet.exe");
            if (!File.Exists(dotNet))
            {
                var root = Environment.GetEnvironmentVariable("DOTNET_ROOT");
                if (!string.IsNullOrEmpty(root))
                    dotNet = Path.Combine(root, "dotnet.exe");
            }
            if (!File.Exists(dotNet))
                return new BridgeResult(false, "未找到 Lively 使用的 .NET 运行时。");

            try
            {
                var arguments = Quote(helper) + " set " + expected + " " + target + " " + Quote(Path.GetDirectoryName(bridge.ExecutablePath));
                var start = new ProcessStartInfo(dotNet, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = Process.Start(start))
                {
                    if (!process.WaitForExit(8000))
                    {
                        process.Kill();
                        return new BridgeResult(false, "Lively 输入切换超时，设置未确认。");
                    }
                    // A non-zero exit reports the helper's trimmed standard error, or a generic
                    // message when that is empty.
                    var error = process.StandardError.ReadToEnd().Trim();
                    if (process.ExitCode != 0)
                        return new BridgeResult(false, string.IsNullOrEmpty(error) ? "Lively 未接受输入设置。" : error);
                    return new BridgeResult(true, "Lively 输入设置已即时更新。");
                }
            }
            catch (Exception ex)
            {
                return new BridgeResult(false, "无法切换 Lively 输入设置：" + ex.Message);
            }
        }

        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// For each selected monitor whose value differs, issues setprop up to six times. After
        /// each accepted command it polls the file 12 times at 250 ms intervals, and it sleeps 500
        /// ms after any unconfirmed attempt, so one monitor can take about 6 × (3 s + 0.5 s) = 21
        /// s. The first monitor that never confirms ends the loop, and monitors already changed
        /// stay changed.
        /// </summary>
        private static BridgeResult SetFeedingProperty(LivelyBridge bridge, bool enabled)
        {
            var monitors = FeedingMonitors(bridge);
            if (monitors == null || monitors.Count == 0)
                return new BridgeResult(false, "无法安全定位运行中的浅海壁纸。");
            foreach (int monitor in monitors)
            {
                bool current;
                // Monitors already at the requested value are left untouched.
                if (TryReadFeedingProperty(bridge, monitor, out current) && current == enabled) { continue; }
                BridgeResult last = null;
                bool applied = false;
                for (int attempt = 0; attempt < 6 && !applied; attempt++)
                {
                    last = bridge.RunCommand("setprop --monitor " + monitor + " --property \"enableFeeding=" + (enabled ? "true" : "false") + "\"");
                    if (last.Success)
                    {
                        for (int read = 0; read < 12; read++)
                        {
                            bool observed;
                            if (TryReadFeedingProperty(bridge, monitor, out observed) && observed == enabled)
                            {
                                applied = true;
                                break;
                            }
                            Thread.Sleep(250);
                        }
                    }
                    if (!applied) { Thread.Sleep(500); }
                }
                if (!applied)
                    return new BridgeResult(false, "无法切换显示器 " + monitor + " 的投喂属性：" + (last == null ? "未知错误" : last.Message));
            }
            return new BridgeResult(true, enabled ? "单击投喂已开启，天气设置可点击。" : "单击投喂已关闭，天气设置仍可点击。");
        }
    }
}
