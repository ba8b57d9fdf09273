using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ShallowSeaControl
{
    // The desktop catch service: the wallpaper posts each catch of desktop fishing
    // to http://127.0.0.1:<port>/catches and reads the record back with GET.
    internal sealed class FishingCatchServer : IDisposable
    {
        /// <summary>
        /// Caps both the header block and any declared Content-Length at 16384 bytes. Headers that
        /// pass this before the blank line end the request with 400.
        /// </summary>
        private const int MaxRequestBytes = 16 * 1024;
        /// <summary>
        /// Once the record passes this count, the oldest catches are dropped first, so the file
        /// never holds more than 5000 entries.
        /// </summary>
        private const int MaxRecordedCatches = 5000;
        private readonly string dataPath;
        private readonly int port;
        /// <summary>
        /// Serialises the read-modify-write of the JSON file across the thread-pool workers that
        /// serve requests concurrently.
        /// </summary>
        private readonly object gate = new object();
        private TcpListener listener;
        private volatile bool disposed;

        internal FishingCatchServer(string dataPath, int port)
        {
            if (string.IsNullOrEmpty(dataPath)) throw new ArgumentNullException("dataPath");
            this.dataPath = dataPath;
            this.port = port;
        }

        internal static string DefaultDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ShallowSeaWallpaper", "desktop-catches.json");
        }

        internal void Start()
        {
            // Bound to loopback only, so only processes on this machine can connect.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // Background thread, so a blocked accept does not keep the process alive on exit.
            Thread thread = new Thread(AcceptLoop) { IsBackground = true, Name = "FishingCatchServer" };
            thread.Start();
        }

        public void Dispose()
        {
            // Set before Stop. Stopping makes AcceptTcpClient throw, and AcceptLoop then sees the
            // flag and returns instead of retrying.
            disposed = true;
            if (listener != null) listener.Stop();
        }

        private void AcceptLoop()
        {
            while (!disposed)
            {
                TcpClient client;
                // An accept failure while not disposed is ignored and the loop accepts again.
                try { client = listener.AcceptTcpClient(); }
                catch { if (disposed) return; continue; }
                // Each connection runs on the thread pool, so a slow client held for up to the
                // 5-second receive timeout does not block new connections.
                ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 5000;
                    NetworkStream stream = client.GetStream();
                    string method, path, body;
                    if (!ReadRequest(stream, out method, out path, out body)) { Respond(stream, 400, "{\"error\":\"bad request\"}"); return; }
                    // The preflight is answered before the path check, and Respond's CORS headers
                    // let the wallpaper page post JSON.
                    if (method == "OPTIONS") { Respond(stream, 204, null); return; }
                    if (path != "/catches") { Respond(stream, 404, "{\"error\":\"not found\"}"); return; }
                    if (method == "GET") { Respond(stream, 200, ReadRecordJson()); return; }
                    if (method != "POST") { Respond(stream, 405, "{\"error\":\"method not allowed\"}"); return; }
                    int total;
                    if (!Record(body, out total)) { Respond(stream, 400, "{\"error\":\"invalid catch\"}"); return; }
                    Respond(stream, 200, "{\"ok\":true,\"total\":" + total + "}");
                }
                catch (IOException) { }
                catch (SocketException) { }
            }
        }

        /// <summary>
        /// Accepts only a JSON object whose "species" is a non-blank string of at most 64
        /// characters. Other fields are stored as sent, but caughtAt is always replaced with the
        /// server's UTC time in round-trip "o" format.
        /// </summary>
        private bool Record(string body, out int total)
        {
            total = 0;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> report;
            try { report = serializer.DeserializeObject(body) as Dictionary<string, object>; }
            catch (ArgumentException) { return false; }
            object species;
            if (report == null || !report.TryGetValue("species", out species) || !(species is string) ||
                ((string)species).Trim().Length == 0 || ((string)species).Length > 64) return false;
            report["caughtAt"] = DateTime.UtcNow.ToString("o");
            lock (gate)
            {
                List<object> catches = ReadRecord();
                catches.Add(report);
                // Example: 5000 saved plus the new one gives 5001, so RemoveRange(0, 1) drops the
                // single oldest entry.
                if (catches.Count > MaxRecordedCatches) catches.RemoveRange(0, catches.Count - MaxRecordedCatches);
                Directory.CreateDirectory(Path.GetDirectoryName(dataPath));
                // The new record is written to a sibling .tmp file and then swapped in, so a
                // failed write leaves the previous file intact. File.Replace needs an existing
                // destination, so the first save uses Move.
                string temporary = dataPath + ".tmp";
                File.WriteAllText(temporary, serializer.Serialize(catches), new UTF8Encoding(false));
                if (File.Exists(dataPath)) File.Replace(temporary, dataPath, null); else File.Move(temporary, dataPath);
                total = catches.Count;
            }
            return true;
        }

        private string ReadRecordJson()
        {
            lock (gate)
            {
                List<object> catches = ReadRecord();
                return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "total", catches.Count }, { "catches", catches } });
            }
        }

        /// <summary>
        /// A missing, unreadable or malformed file, or a top-level value that is not an array,
        /// reads as an empty list. The next POST then overwrites it.
        /// </summary>
        private List<object> ReadRecord()
        {
            try
            {
                object[] saved = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(dataPath, Encoding.UTF8)) as object[];
                if (saved != null) return new List<object>(saved);
            }
            catch (IOException) { }
            catch (ArgumentException) { }
            catch (UnauthorizedAccessException) { }
            return new List<object>();
        }

        private static bool ReadRequest(Stream stream, out string method, out string path, out string body)
        {
            method = path = body = null;
            MemoryStream buffer = new MemoryStream();
            byte[] chunk = new byte[4096];
            int headerEnd = -1;
            while (headerEnd < 0)
            {
                int count = stream.Read(chunk, 0, chunk.Length);
                // Zero bytes means the client closed before the blank line that ends the headers.
                if (count <= 0 || buffer.Length + count > MaxRequestBytes) return false;
                buffer.Write(chunk, 0, count);
                // The whole buffer is rescanned after each chunk, so a CRLFCRLF split across two
                // reads is still found.
                headerEnd = IndexOfHeaderEnd(buffer.GetBuffer(), (int)buffer.Length);
            }
            byte[] data = buffer.GetBuffer();
            string[] lines = Encoding.ASCII.GetString(data, 0, headerEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] start = lines[0].Split(' ');
            if (start.Length != 3) return false;
            method = start[0];
            // The query string is dropped, so "/catches?x=1" still routes to /catches.
            path = start[1].Split('?')[0];
            int length = 0;
            foreach (string line in lines)
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase) &&
                    (!int.TryParse(line.Substring(15).Trim(), out length) || length < 0 || length > MaxRequestBytes)) return false;
            MemoryStream content = new MemoryStream();
            // Bytes read past the blank line during the header loop are the start of the body; the
            // +4 skips the CRLFCRLF.
            content.Write(data, headerEnd + 4, (int)buffer.Length - headerEnd - 4);
            while (content.Length < length)
            {
                int count = stream.Read(chunk, 0, (int)Math.Min(chunk.Length, length - content.Length));
                if (count <= 0) return false;
                content.Write(chunk, 0, count);
            }
            // The header reads may have pulled in more than Content-Length bytes; anything beyond
            // it is ignored.
            body = Encoding.UTF8.GetString(content.GetBuffer(), 0, (int)Math.Min(content.Length, length));
            return true;
        }

        private static int IndexOfHeaderEnd(byte[] data, int length)
        {
            for (int i = 0; i + 3 < length; i++)
                if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n') return i;
            return -1;
        }

        /// <summary>
        /// A null json gives an empty body with Content-Length 0, as the 204 reply uses. Any status
        /// not listed gets the "Bad Request" reason phrase. Connection: close matches serving one
        /// request per connection.
        /// </summary>
        private static void Respond(Stream stream, int status, string json)
        {
            byte[] content = Encoding.UTF8.GetBytes(json ?? "");
            string reason = status == 200 ? "OK" : status == 204 ? "No Content" : status == 404 ? "Not Found" : status == 405 ? "Method Not Allowed" : "Bad Request";
            string head = "HTTP/1.1 " + status + " " + reason + "\r\n" +
                "Content-Type: application/json; charset=utf-8\r\n" +
                "Access-Control-Allow-Origin: *\r\n" +
                "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                "Access-Control-Allow-Headers: Content-Type\r\n" +
                "Content-Length: " + content.Length + "\r\nConnection: close\r\n\r\n";
            byte[] header = Encoding.ASCII.GetBytes(head);
            stream.Write(header, 0, header.Length);
            stream.Write(content, 0, content.Length);
        }
    }
}
