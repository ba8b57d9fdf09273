// Stand-in for Lively's settings service client (Lively.Grpc.Common) with the
// calls LivelyInputRuntime makes: GetSettings and SetSettings of InputForward,
// read from and written to the running stand-in Lively's Settings.json.
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using GrpcDotNetNamedPipes;

namespace Lively.Grpc.Common.Proto.Settings
{
    public enum InputForward
    {
        Off = 0,
        Mouse = 1,
        MouseKeyboard = 2
    }

    public sealed class SettingsDataModel
    {
        public InputForward InputForward { get; set; }
    }

    public static class SettingsService
    {
        public class SettingsServiceClient
        {
            private static readonly Regex Value = new Regex("\"InputForward\"\\s*:\\s*(\\d+)");
            private readonly NamedPipeChannel channel;

            public SettingsServiceClient(NamedPipeChannel channel)
            {
                this.channel = channel;
            }

            public SettingsDataModel GetSettings(Empty request, CallOptions options)
            {
                // This stub reads InputForward from Settings.json by pattern and falls back to
                // Mouse when the key is absent; the real generated gRPC client asks the running
                // Lively over its channel, and CallOptions is ignored here.
                Match match = Value.Match(File.ReadAllText(channel.SettingsPath, Encoding.UTF8));
                return new SettingsDataModel { InputForward = match.Success ? (InputForward)int.Parse(match.Groups[1].Value) : InputForward.Mouse };
            }

            public Empty SetSettings(SettingsDataModel request, CallOptions options)
            {
                string path = channel.SettingsPath;
                string json = File.ReadAllText(path, Encoding.UTF8);
                string value = ((int)request.InputForward).ToString();
                Match match = Value.Match(json);
                if (match.Success)
                    json = json.Substring(0, match.Groups[1].Index) + value + json.Substring(match.Groups[1].Index + match.Groups[1].Length);
                else
                {
                    int close = json.LastIndexOf('}');
                    json = json.Substring(0, close) + (json.Substring(0, close).Trim().EndsWith("{") ? "" : ",") + "\"InputForward\":" + value + json.Substring(close);
                }
                File.WriteAllText(path, json, new UTF8Encoding(false));
                return new Empty();
            }
        }
    }
}
