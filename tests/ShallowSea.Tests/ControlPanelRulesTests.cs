using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace ShallowSeaControl.Tests
{
    public class ControlPanelRulesTests
    {
        [Fact]
        public void StartRefusesAnUnknownArgumentWithExitCodeTwo()
        {
            MethodInfo main = typeof(ControlPanelForm).Assembly.EntryPoint;
            Assert.Equal(2, main.Invoke(null, new object[] { new[] { "--bogus" } }));
            Assert.Equal(2, main.Invoke(null, new object[] { new[] { "--background", "extra" } }));
        }

        [Fact]
        public void WeatherCityQueryIsTrimmedAndBounded()
        {
            string city;
            Assert.True(WeatherCitySetting.TryNormalize("  三亚 ", out city));
            Assert.Equal("三亚", city);
            Assert.True(WeatherCitySetting.TryNormalize(new string('a', 100), out city));
            Assert.False(WeatherCitySetting.TryNormalize(new string('a', 101), out city));
            Assert.False(WeatherCitySetting.TryNormalize("   ", out city));
            Assert.False(WeatherCitySetting.TryNormalize("三\n亚", out city));
            Assert.False(WeatherCitySetting.TryNormalize(42, out city));
            Assert.Null(city);
        }

        [Fact]
        public void PropertyCopyAddsMissingDefinitionsAndKeepsSavedValues()
        {
            string folder = Scratch.Reset();
            string package = Path.Combine(folder, "package.json");
            string user = Path.Combine(folder, "user.json");
            File.WriteAllText(package, "{\"fishCount\":{\"type\":\"slider\",\"value\":13},\"licenseLease\":{\"type\":\"textbox\",\"value\":\"\"},\"reefExtension\":{\"type\":\"textbox\",\"value\":\"off\"}}");
            File.WriteAllText(user, "{\"fishCount\":{\"type\":\"slider\",\"value\":7},\"reefExtension\":{\"type\":\"textbox\",\"value\":\"right:1920:1080\"}}");

            LivelyPropertyCopy.EnsureLeaseProperty(user, package);
            LivelyPropertyCopy.EnsureReefExtensionProperty(user, package);

            var saved = new JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, object>>>(File.ReadAllText(user));
            Assert.Equal(7, saved["fishCount"]["value"]);
            Assert.Equal("", saved["licenseLease"]["value"]);
            Assert.True(LivelyPropertyCopy.HasReefExtensionValue(user, "right:1920:1080"));
            Assert.False(LivelyPropertyCopy.HasReefExtensionValue(user, "off"));
            Assert.True(LivelyPropertyCopy.HasLeaseValue(user, ""));
            Assert.False(LivelyPropertyCopy.HasLeaseValue(Path.Combine(folder, "missing.json"), ""));
            Assert.Throws<InvalidDataException>(() => LivelyPropertyCopy.EnsureCastNetProperty(user, package));
        }

        [Fact]
        public void CatchServiceRecordsEachReportedCatchAndServesTheRecord()
        {
            string folder = Scratch.Reset();
            string data = Path.Combine(folder, "catches.json");
            int port = FreePort();
            using (FishingCatchServer server = new FishingCatchServer(data, port))
            {
                server.Start();
                Assert.Contains("\"total\":1", Http(port, "POST", "/catches", "{\"species\":\"clownfish\",\"monitor\":1}"));
                Assert.Contains("\"total\":2", Http(port, "POST", "/catches", "{\"species\":\"tang\"}"));
                Assert.StartsWith("HTTP/1.1 400", Http(port, "POST", "/catches", "{\"monitor\":1}"));
                Assert.StartsWith("HTTP/1.1 400", Http(port, "POST", "/catches", "not json"));
                Assert.StartsWith("HTTP/1.1 404", Http(port, "GET", "/other", null));
                string record = Http(port, "GET", "/catches", null);
                Assert.Contains("clownfish", record);
                Assert.Contains("\"total\":2", record);
            }
            Assert.Contains("tang", File.ReadAllText(data));
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static string Http(int port, string method, string path, string body)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                byte[] content = Encoding.UTF8.GetBytes(body ?? "");
                byte[] head = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + content.Length + "\r\n\r\n");
                NetworkStream stream = client.GetStream();
                stream.Write(head, 0, head.Length);
                stream.Write(content, 0, content.Length);
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
            }
        }
    }

    public class UpdateTests
    {
        private static readonly Uri Manifest = new Uri("https://updates.example/shallow-sea/updates/latest.json");

        [Fact]
        public void SignedManifestOfferOnlyANewerVersion()
        {
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048))
            {
                OnlineUpdater updater = new OnlineUpdater(Manifest, key.ToXmlString(false));
                AvailableUpdate update = updater.ParseManifest(Sign(key, Document("1.2.0", "https://updates.example/files/setup.exe")), new Version(1, 0, 0));
                Assert.Equal(new Version(1, 2, 0, 0), update.Version);
                Assert.Equal(4096, update.Size);
                Assert.Null(updater.ParseManifest(Sign(key, Document("1.0.0", "https://updates.example/files/setup.exe")), new Version(1, 0, 0)));
                Assert.Equal(new Version(1, 0, 0, 0), updater.PublishedVersion);
            }
        }

        [Fact]
        public void ManifestRefusesBadSignaturesAndUnsafeContents()
        {
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048))
            using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048))
            {
                OnlineUpdater updater = new OnlineUpdater(Manifest, key.ToXmlString(false));
                Version installed = new Version(1, 0, 0);
                Assert.Throws<InvalidDataException>(() => updater.ParseManifest(new byte[0], installed));
                Assert.Throws<InvalidDataException>(() => updater.ParseManifest(Encoding.UTF8.GetBytes("{"), installed));
                Assert.Throws<InvalidDataException>(() => updater.ParseManifest(Sign(other, Document("2.0.0", "https://updates.example/s.exe")), installed));
                Assert.Throws<InvalidDataException>(() => updater.ParseManifest(Sign(key, Document("2.0.0", "http://updates.example/s.exe")), installed));
                Assert.Throws<InvalidDataException>(() => updater.ParseManifest(Sign(key, Document("2.0.0", "https://elsewhere.example/s.exe")), installed));
                Assert.Throws<InvalidDataException>(() => updater.ParseManifest(Sign(key, Document("2.0.0", "https://updates.example/s.zip")), installed));
                Assert.Throws<InvalidDataException>(() => updater.ParseManifest(Sign(key, Document("2.0.0", "https://updates.example/s.exe").Replace("shallow-sea-windows-x64", "other")), installed));
                Assert.Throws<InvalidDataException>(() => updater.ParseManifest(Sign(key, Document("2.0.0", "https://updates.example/s.exe").Replace(new string('A', 64), "XYZ")), installed));
                Assert.Throws<ArgumentException>(() => new OnlineUpdater(new Uri("http://updates.example/latest.json"), key.ToXmlString(false)));
            }
        }

        [Fact]
        public void DownloadCheckRefusesAPayloadWhoseHashDiffers()
        {
            byte[] payload = Encoding.ASCII.GetBytes("installer");
            AvailableUpdate update = new AvailableUpdate(new Version(2, 0), "", new Uri("https://updates.example/s.exe"), new string('A', 64), payload.Length);
            Assert.Throws<InvalidDataException>(() => OnlineUpdater.CopyAndVerify(new MemoryStream(payload), new MemoryStream(), update, null));
            string sha;
            using (SHA256 hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(payload)).Replace("-", "");
            MemoryStream output = new MemoryStream();
            OnlineUpdater.CopyAndVerify(new MemoryStream(payload), output, new AvailableUpdate(new Version(2, 0), "", update.DownloadUri, sha, payload.Length), null);
            Assert.Equal(payload, output.ToArray());
        }

        [Fact]
        public void AutomaticCheckFollowsTheDailyCadenceAndNotifiesOncePerVersion()
        {
            string folder = Scratch.Reset();
            string path = Path.Combine(folder, "update-reminder.txt");
            DateTime now = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
            AutomaticUpdatePolicy policy = new AutomaticUpdatePolicy(path);
            Assert.True(policy.ShouldCheck(now));
            policy.RecordCheck(now, true);
            policy.RecordNotification(new Version(1, 1));
            AutomaticUpdatePolicy reloaded = new AutomaticUpdatePolicy(path);
            Assert.False(reloaded.ShouldCheck(now.AddHours(23)));
            Assert.True(reloaded.ShouldCheck(now.AddHours(24)));
            Assert.False(reloaded.ShouldNotify(new Version(1, 1)));
            Assert.True(reloaded.ShouldNotify(new Version(1, 2)));
            reloaded.RecordCheck(now, false);
            Assert.True(new AutomaticUpdatePolicy(path).ShouldCheck(now.AddHours(1)));
        }

        private static string Document(string version, string url)
        {
            return "{\"schema\":1,\"product\":\"shallow-sea-windows-x64\",\"version\":\"" + version + "\",\"url\":\"" + url +
                "\",\"size\":4096,\"sha256\":\"" + new string('A', 64) + "\",\"notes\":\"修复\"}";
        }

        private static byte[] Sign(RSACryptoServiceProvider key, string document)
        {
            byte[] payload = Encoding.UTF8.GetBytes(document);
            byte[] signature = key.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
            return Encoding.UTF8.GetBytes("{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}");
        }
    }

    public class DesktopSettingsTests
    {
        [Fact]
        public void LoadWithoutFilesGivesTheDefaults()
        {
            Scratch.Reset();
            DesktopSettings settings = DesktopSettings.Load();
            Assert.Equal(13, settings.FishCount);
            Assert.Equal("三亚", settings.WeatherCityQuery);
            Assert.True(settings.TaskbarTransparencyEnabled);
            string saved = Path.Combine(Scratch.Data, "Lively Wallpaper", "Library", "SaveData", "wpdata", "shallow-sea-weather-wallpaper", "1");
            Directory.CreateDirectory(saved);
            File.WriteAllText(Path.Combine(saved, "LivelyProperties.json"), "{\"weatherMode\":{\"value\":3}}");
            settings = DesktopSettings.Load();
            Assert.Equal(-1, settings.WaveMode);
            Assert.Equal(3, settings.PreservedWeatherMode);
        }

        [Fact]
        public void LoadMigratesOldFilesAndNormalisesValues()
        {
            Scratch.Reset();
            Directory.CreateDirectory(Path.GetDirectoryName(DesktopSettings.SettingsPath));
            File.WriteAllText(DesktopSettings.SettingsPath, "{\"FishCount\":99,\"FishSpeed\":0.1,\"WallpaperTheme\":9,\"WaveMode\":2,\"WeatherModesVersion\":1," +
                "\"SeaWaveStrength\":5,\"PreservedWeatherMode\":-1,\"WeatherCityQuery\":\"  " + new string('城', 120) + "\",\"WeatherCityUserSaved\":true," +
                "\"Species3Enabled\":true,\"Species5Enabled\":true,\"Species0Speed\":9}");
            DesktopSettings settings = DesktopSettings.Load();
            Assert.Equal(20, settings.FishCount);
            Assert.Equal(0.5, settings.FishSpeed);
            Assert.Equal(0, settings.WallpaperTheme);
            Assert.Equal(0, settings.WaveMode);
            Assert.Equal(2, settings.SeaWaveStrength);
            Assert.Equal(new string('城', 100), settings.WeatherCityQuery);
            Assert.True(settings.Species3Enabled);
            Assert.True(settings.Species5Enabled);
            Assert.Equal(1.0, settings.Species4Speed);
            Assert.Equal(2.0, settings.Species0Speed);
            Assert.True(settings.WeatherCardVisible);
        }

        [Fact]
        public void LoadWithoutSpecies3FieldsKeepsTheClownfishOff()
        {
            Scratch.Reset();
            Directory.CreateDirectory(Path.GetDirectoryName(DesktopSettings.SettingsPath));
            File.WriteAllText(DesktopSettings.SettingsPath, "{\"FishCount\":8,\"Species3Speed\":0.7}");
            DesktopSettings settings = DesktopSettings.Load();
            Assert.False(settings.Species3Enabled);
            Assert.Equal(0.7, settings.Species3Speed);
            Assert.Equal(-1, settings.WaveMode);
        }

        [Fact]
        public void CorruptSettingsFileFallsBackToDefaults()
        {
            Scratch.Reset();
            Directory.CreateDirectory(Path.GetDirectoryName(DesktopSettings.SettingsPath));
            File.WriteAllText(DesktopSettings.SettingsPath, "{not json");
            Assert.Equal(13, DesktopSettings.Load().FishCount);
        }
    }
}
