// Stand-in for GrpcDotNetNamedPipes' NamedPipeChannel as LivelyInputRuntime uses
// it: it names the running Lively host.  The stand-in Lively keeps its settings
// in Settings.json, so the "connection" is that file, reachable only while a
// Lively process runs.
using System;
using System.IO;

namespace GrpcDotNetNamedPipes
{
    public class NamedPipeChannel
    {
        public NamedPipeChannel(string serverName, string pipeName)
        {
            ServerName = serverName;
            PipeName = pipeName;
        }

        public string ServerName { get; }
        public string PipeName { get; }

        public string SettingsPath
        {
            get
            {
                foreach (string process in Directory.GetDirectories("/proc"))
                {
                    string comm = Path.Combine(process, "comm");
                    string name;
                    try { name = File.Exists(comm) ? File.ReadAllText(comm).Trim() : ""; }
                    catch (IOException) { continue; }
                    catch (UnauthorizedAccessException) { continue; }
                    if (name == "Lively.exe" || name == "Lively")
                        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lively Wallpaper", "Settings.json");
                }
                throw new IOException("无法连接 Lively：" + PipeName);
            }
        }
    }
}
