/*
 * Sends a scrubbed diagnostic report for a failed setup and returns the report ID from the server,
 * or null if anything goes wrong. TrySend gets the assembly version and the tail of the referenced
 * log. SendTo then redacts the failure text and the log, packs them into JSON of at most 3800
 * bytes, posts it and checks the reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class SetupErrorReporter {
    private static readonly Uri Endpoint = new Uri("https://diagnostics.example/api/license/v1/setup-report");
    private const int TimeoutMilliseconds = 4500;
    /// <summary>
    /// Every exception from collecting, sending or parsing is swallowed here, so callers only ever
    /// see an ID or null. A non-success reply from GetResponse also ends up here.
    /// </summary>
    internal static string TrySend(string failure) {
        try {
        string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        return SendTo(Endpoint, failure, version, LogTail(failure));
        } catch { return null; }
    }
    internal static string SendTo(Uri endpoint, string failure, string version, string logTail) {
        string safeFailure = Redact(failure, 1800), safeLog = Redact(logTail, 850);
        string step = "";
        foreach (string line in failure.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)) {
            // The step is the text after the five-character prefix on the first matching line,
            // redacted to 120 characters. Without such a line the step stays empty.
            if (line.StartsWith("失败步骤：", StringComparison.Ordinal)) { step = Redact(line.Substring(5), 120); break; }
        }
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        byte[] body;
        // Rebuilds the JSON until it fits in 3800 bytes. Each pass first cuts the last 100
        // characters of the log. Once the log is empty, each pass cuts 100 from the failure text
        // while it is longer than 100. If neither can shrink, nothing is sent.
        for (;;) {
            body = Encoding.UTF8.GetBytes(serializer.Serialize(new { schema = 1, kind = "offline-setup", appVersion = version, step = step, failure = safeFailure, log = safeLog, os = Environment.OSVersion.VersionString }));
            if (body.Length <= 3800) break;
            if (safeLog.Length > 0) safeLog = safeLog.Substring(0, Math.Max(0, safeLog.Length - 100));
            else if (safeFailure.Length > 100) safeFailure = safeFailure.Substring(0, safeFailure.Length - 100);
            else return null;
        }
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
        request.Method = "POST"; request.ContentType = "application/json; charset=utf-8"; request.ContentLength = body.Length;
        request.Timeout = TimeoutMilliseconds; request.ReadWriteTimeout = TimeoutMilliseconds; request.KeepAlive = false; request.ServicePoint.Expect100Continue = false;
        using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
            // Only 201 Created is accepted. A reportId that is not exactly 32 lowercase hex digits
            // also gives null.
            if (response.StatusCode != HttpStatusCode.Created) return null;
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                Dictionary<string, object> result = serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                string reportId = result != null && result.ContainsKey("reportId") ? result["reportId"] as string : null;
                return reportId != null && Regex.IsMatch(reportId, "^[0-9a-f]{32}$") ? reportId : null;
            }
        }
    }
    /// <summary>
    /// Replaces the profile path, ignoring case, with %USERPROFILE%. It hides every line that has a
    /// credential-like keyword and joins the lines with "\n". It then keeps only the last limit
    /// characters, so 2000 characters with limit 1800 lose their first 200.
    /// </summary>
    internal static string Redact(string value, int limit) {
        if (String.IsNullOrEmpty(value)) return "";
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!String.IsNullOrEmpty(profile)) value = Regex.Replace(value, Regex.Escape(profile), "%USERPROFILE%", RegexOptions.IgnoreCase);
        string[] lines = value.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        for (int i = 0; i < lines.Length; i++) {
            if (Regex.IsMatch(lines[i], @"(?i)password|credential|authorization|cookie|token|secret|private.?key|SSW-[A-Z0-9-]+")) lines[i] = "[已隐藏敏感行]";
        }
        value = String.Join("\n", lines);
        return value.Length <= limit ? value : value.Substring(value.Length - limit);
    }
    /// <summary>
    /// Only the first line with the log prefix is used. The file is read only if its path resolves
    /// inside the local-app-data Logs folder and its name is setup-, 32 hex digits and .log. Any
    /// other path, or an I/O error, gives "".
    /// </summary>
    private static string LogTail(string failure) {
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShallowSeaWallpaper", "Logs");
        foreach (string line in failure.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)) {
            if (!line.StartsWith("安装日志：", StringComparison.Ordinal)) continue;
            string path = line.Substring("安装日志：".Length).Trim();
            try {
                string full = Path.GetFullPath(path);
                if (!full.StartsWith(Path.GetFullPath(directory).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(Path.GetFileName(full), @"^setup-[0-9a-f]{32}\.log$")) return "";
                // Reads at most the last 4096 bytes. ReadWrite sharing allows the read while setup
                // still has the log open.
                using (FileStream stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    stream.Seek(-Math.Min(4096L, stream.Length), SeekOrigin.End);
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
                }
            } catch { return ""; }
        }
        return "";
    }
}
