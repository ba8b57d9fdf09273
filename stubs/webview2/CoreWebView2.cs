// Stand-in for the WebView2 members ShallowSeaControl calls (Microsoft.Web.WebView2.Core
// and .WinForms), for Linux and Mono where Edge's WebView2 runtime does not exist.
// Written from how this project calls it: each environment starts one headless
// Chromium (Debian's chromium package) and the control drives its page over the
// DevTools protocol; mapped virtual host names are served from their folders and
// nothing else is fetched from the network.  Windows builds use the real package.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// Of these flags, this stub reads only IsWebMessageEnabled, in the binding handler; the
        /// others are kept but change nothing, unlike WebView2, where each one turns its feature on
        /// or off.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success) { IsSuccess = success; }
        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder) { UserDataFolder = userDataFolder; }

        public string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // In this stub a null userDataFolder gives a new folder under the temp path, whereas
            // WebView2 defaults to a folder beside the host executable; browserExecutableFolder
            // and options are ignored here.
            string folder = userDataFolder ?? Path.Combine(Path.GetTempPath(), "webview2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return Task.FromResult(new CoreWebView2Environment(folder));
        }

        private Process browser;
        private int port;
        private readonly object gate = new object();

        // One headless Chromium per environment, started by the first control that needs it.
        internal int EnsureBrowser(Action exited)
        {
            lock (gate)
            {
                if (browser != null && !browser.HasExited) return port;
                try { return StartBrowser(UserDataFolder, exited); }
                catch (InvalidOperationException)
                {
                    // Another program holds this profile: run on a profile of this process's own.
                    return StartBrowser(Path.Combine(UserDataFolder, "process-" + Process.GetCurrentProcess().Id), exited);
                }
            }
        }

        private int StartBrowser(string profile, Action exited)
        {
            string executable = File.Exists("/usr/bin/chromium") ? "/usr/bin/chromium" : "chromium";
            ProcessStartInfo start = new ProcessStartInfo(executable,
                "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --no-default-browser-check " +
                "--disable-background-networking --disable-component-update --disable-sync --hide-scrollbars --mute-audio " +
                "--remote-debugging-address=127.0.0.1 --remote-debugging-port=0 --remote-allow-origins=* " +
                "--user-data-dir=\"" + profile + "\" about:blank");
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            start.RedirectStandardOutput = true;
            Process started = Process.Start(start);
            Regex listening = new Regex(@"DevTools listening on ws://127\.0\.0\.1:(\d+)/");
            Match match = Match.Empty;
            while (!match.Success)
            {
                string line = started.StandardError.ReadLine();
                if (line == null) throw new InvalidOperationException("Chromium 未能启动。");
                match = listening.Match(line);
            }
            foreach (StreamReader output in new[] { started.StandardError, started.StandardOutput })
            {
                StreamReader drained = output;
                new Thread(delegate() { try { while (drained.ReadLine() != null) { } } catch (IOException) { } }) { IsBackground = true }.Start();
            }
            started.EnableRaisingEvents = true;
            started.Exited += delegate { exited(); };
            AppDomain.CurrentDomain.ProcessExit += delegate { StopBrowser(); };
            browser = started;
            port = int.Parse(match.Groups[1].Value);
            return port;
        }

        internal void StopBrowser()
        {
            lock (gate)
            {
                if (browser == null) return;
                try { if (!browser.HasExited) { browser.Kill(); browser.WaitForExit(5000); } } catch (InvalidOperationException) { }
                browser = null;
            }
        }
    }

    public class CoreWebView2
    {
        private const string Binding = "__shallowSeaWebViewPost";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        private readonly Action<Action> post;
        private ClientWebSocket socket;
        private int nextId;
        private string mainFrame;
        private volatile bool closed;

        internal CoreWebView2(Action<Action> post) { this.post = post; Settings = new CoreWebView2Settings(); }

        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        internal event Action<byte[]> FrameReceived;

        internal async Task ConnectAsync(int port)
        {
            string list;
            using (WebClient client = new WebClient()) list = client.DownloadString("http://127.0.0.1:" + port + "/json/list");
            string address = null;
            foreach (object item in (object[])Json.DeserializeObject(list))
            {
                Dictionary<string, object> target = (Dictionary<string, object>)item;
                if ((string)target["type"] == "page") { address = (string)target["webSocketDebuggerUrl"]; break; }
            }
            if (address == null) throw new InvalidOperationException("Chromium 没有可用的页面。");
            socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri(address), CancellationToken.None).ConfigureAwait(false);
            Thread reader = new Thread(ReadLoop) { IsBackground = true, Name = "WebView2 DevTools" };
            reader.Start();
            Dictionary<string, object> tree = await Send("Page.getFrameTree", null).ConfigureAwait(false);
            mainFrame = (string)((Dictionary<string, object>)((Dictionary<string, object>)tree["frameTree"])["frame"])["id"];
            await Send("Page.enable", null).ConfigureAwait(false);
            await Send("Runtime.enable", null).ConfigureAwait(false);
            await Send("Runtime.addBinding", new Dictionary<string, object> { { "name", Binding } }).ConfigureAwait(false);
            await Send("Page.addScriptToEvaluateOnNewDocument", new Dictionary<string, object> { { "source", BridgeScript } }).ConfigureAwait(false);
            await Send("Fetch.enable", new Dictionary<string, object> { { "patterns", new object[] { new Dictionary<string, object> { { "urlPattern", "*" } } } } }).ConfigureAwait(false);
        }

        // window.chrome.webview: postMessage to the host, "message" events from it.
        private const string BridgeScript =
            "(function(){var l=[];var w={postMessage:function(m){window." + Binding + "(JSON.stringify({url:location.href,json:JSON.stringify(m)}));}," +
            "addEventListener:function(t,f){if(t==='message')l.push(f);},removeEventListener:function(t,f){var i=l.indexOf(f);if(i>=0)l.splice(i,1);}," +
            "__dispatch:function(d){var e={data:d};l.slice().forEach(function(f){try{f(e);}catch(x){setTimeout(function(){throw x;});}});}};" +
            "window.chrome=window.chrome||{};window.chrome.webview=w;})();";

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // accessKind is ignored in this stub: any https request to a mapped host is answered
            // from the folder, whereas WebView2 applies the Deny, Allow or DenyCors setting to
            // requests from other origins.
            lock (hosts) hosts[hostName] = Path.GetFullPath(folderPath);
        }

        public void Navigate(string uri)
        {
            Send("Page.navigate", new Dictionary<string, object> { { "url", uri } }).ContinueWith(task => {
                if (task.IsFaulted || task.Result.ContainsKey("errorText"))
                    post(() => { if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(false)); });
            });
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Evaluate("window.chrome&&window.chrome.webview&&window.chrome.webview.__dispatch(" + webMessageAsJson + ")");
        }

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            Dictionary<string, object> result = await Evaluate(
                "(function(){var r=(0,eval)(" + Json.Serialize(javaScript) + ");var s=JSON.stringify(r);return s===undefined?'null':s;})()");
            if (result.ContainsKey("exceptionDetails")) throw new InvalidOperationException("脚本执行失败。");
            object value;
            return ((Dictionary<string, object>)result["result"]).TryGetValue("value", out value) ? value as string ?? "null" : "null";
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            Dictionary<string, object> shot = await Send("Page.captureScreenshot", new Dictionary<string, object> { { "format", imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" } });
            byte[] image = Convert.FromBase64String((string)shot["data"]);
            await imageStream.WriteAsync(image, 0, image.Length);
        }

        /// <summary>
        /// Here TrySuspendAsync reports success without suspending anything and Resume does
        /// nothing, unlike WebView2, which pauses the page's timers and rendering until it is
        /// resumed.
        /// </summary>
        public Task<bool> TrySuspendAsync() { return Task.FromResult(true); }

        public void Resume() { }

        internal Task<Dictionary<string, object>> Evaluate(string expression)
        {
            return Send("Runtime.evaluate", new Dictionary<string, object> { { "expression", expression }, { "returnByValue", true } });
        }

        internal async Task<Dictionary<string, object>> Send(string method, Dictionary<string, object> parameters)
        {
            TaskCompletionSource<Dictionary<string, object>> reply = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            int id = Interlocked.Increment(ref nextId);
            lock (pending) pending[id] = reply;
            byte[] message = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters ?? new Dictionary<string, object>() } }));
            await sending.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            finally { sending.Release(); }
            return await reply.Task.ConfigureAwait(false);
        }

        private void ReadLoop()
        {
            byte[] buffer = new byte[1 << 16];
            MemoryStream message = new MemoryStream();
            try
            {
                while (!closed && socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult part = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    Dictionary<string, object> packet = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    Dispatch(packet);
                }
            }
            catch (Exception) { }
            lock (pending)
            {
                foreach (TaskCompletionSource<Dictionary<string, object>> waiting in pending.Values) waiting.TrySetException(new InvalidOperationException("浏览器连接已断开。"));
                pending.Clear();
            }
        }

        private void Dispatch(Dictionary<string, object> packet)
        {
            object idValue;
            if (packet.TryGetValue("id", out idValue))
            {
                TaskCompletionSource<Dictionary<string, object>> reply;
                lock (pending) { if (pending.TryGetValue((int)idValue, out reply)) pending.Remove((int)idValue); }
                if (reply == null) return;
                object error;
                if (packet.TryGetValue("error", out error)) reply.TrySetException(new InvalidOperationException(Json.Serialize(error)));
                else reply.TrySetResult(packet["result"] as Dictionary<string, object> ?? new Dictionary<string, object>());
                return;
            }
            string method = packet["method"] as string;
            Dictionary<string, object> data = packet.ContainsKey("params") ? packet["params"] as Dictionary<string, object> : null;
            switch (method)
            {
                case "Fetch.requestPaused": Serve(data); break;
                case "Runtime.bindingCalled":
                    if ((string)data["name"] != Binding || !Settings.IsWebMessageEnabled) break;
                    Dictionary<string, object> posted = Json.Deserialize<Dictionary<string, object>>((string)data["payload"]);
                    post(() => { if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs((string)posted["url"], (string)posted["json"])); });
                    break;
                case "Page.loadEventFired":
                    post(() => { if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(true)); });
                    break;
                case "Page.windowOpen":
                    // These args carry only Handled, and this stub never reads it back, so setting
                    // it changes nothing; in WebView2, setting Handled to true keeps the new
                    // window from opening.
                    post(() => { if (NewWindowRequested != null) NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs()); });
                    break;
                case "Page.screencastFrame":
                    Send("Page.screencastFrameAck", new Dictionary<string, object> { { "sessionId", data["sessionId"] } });
                    if (FrameReceived != null) FrameReceived(Convert.FromBase64String((string)data["data"]));
                    break;
            }
        }

        // Mapped virtual hosts are answered from their folders; every other request is refused.
        private void Serve(Dictionary<string, object> data)
        {
            // WebView2 itself loads unmapped URLs from the network; here, any request that is not
            // https to a mapped host, or whose file lies outside the folder or does not exist,
            // fails with BlockedByClient.
            string requestId = (string)data["requestId"];
            Dictionary<string, object> request = (Dictionary<string, object>)data["request"];
            Uri uri;
            Uri.TryCreate((string)request["url"], UriKind.Absolute, out uri);
            bool document = (string)data["resourceType"] == "Document" && (string)data["frameId"] == mainFrame;
            if (document && uri != null)
            {
                CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri.AbsoluteUri);
                ManualResetEventSlim decided = new ManualResetEventSlim();
                post(() => { try { if (NavigationStarting != null) NavigationStarting(this, starting); } finally { decided.Set(); } });
                // NavigationStarting handlers get at most ten seconds here, and the request then
                // goes ahead unless Cancel was already set; WebView2 instead waits for the handler
                // to return.
                decided.Wait(10000);
                if (starting.Cancel) { Fail(requestId); return; }
            }
            string folder = null;
            if (uri != null && uri.Scheme == "https") lock (hosts) hosts.TryGetValue(uri.Host, out folder);
            string path = folder == null ? null : Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
            if (path == null || !path.StartsWith(folder, StringComparison.Ordinal) || !File.Exists(path)) { Fail(requestId); return; }
            Send("Fetch.fulfillRequest", new Dictionary<string, object> {
                { "requestId", requestId }, { "responseCode", 200 },
                { "responseHeaders", new object[] { new Dictionary<string, object> { { "name", "Content-Type" }, { "value", ContentType(path) } } } },
                { "body", Convert.ToBase64String(File.ReadAllBytes(path)) } });
        }

        private void Fail(string requestId)
        {
            Send("Fetch.failRequest", new Dictionary<string, object> { { "requestId", requestId }, { "errorReason", "BlockedByClient" } });
        }

        private static string ContentType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".html": case ".htm": return "text/html; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".svg": return "image/svg+xml";
                case ".webp": return "image/webp";
                case ".woff2": return "font/woff2";
                default: return "application/octet-stream";
            }
        }

        internal void RaiseProcessFailed()
        {
            if (closed) return;
            post(() => { if (ProcessFailed != null) ProcessFailed(this, new CoreWebView2ProcessFailedEventArgs()); });
        }

        internal void Close()
        {
            closed = true;
            try { if (socket != null) socket.Abort(); } catch (Exception) { }
        }
    }
}
