using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ShallowSeaControl {
    // Schedules automatic update checks on a 24-hour cadence and remembers which version the
    // user was last notified about, so the update notice appears once per newer version.
    internal sealed class AutomaticUpdatePolicy {
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
        // A failed attempt is due again sooner than the normal daily cadence, while still avoiding
        // a retry loop if the update service or network remains unavailable.
        private static readonly TimeSpan RetryInterval = TimeSpan.FromHours(1);
        private readonly string path;
        private DateTime lastCheckUtc;
        private Version lastNotifiedVersion;
        // Old reminder files had no result line; they are treated as successful checks.
        private bool lastCheckSucceeded = true;

        internal AutomaticUpdatePolicy(string path) {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Missing update reminder path.", "path");
            this.path = path;
            Load();
        }

        internal bool ShouldCheck(DateTime utcNow) {
            // Check at once if no check has ever been recorded, or if the clock is now earlier
            // than the stored time.
            if (lastCheckUtc == DateTime.MinValue || utcNow < lastCheckUtc) return true;
            // After a success at 10:00 the next check is due at 10:00 the next day. After a
            // failure it is due at 11:00.
            return utcNow - lastCheckUtc >= (lastCheckSucceeded ? CheckInterval : RetryInterval);
        }

        /// <summary>
        /// An unspecified-kind time is treated as local time when converted to UTC.
        /// </summary>
        internal void RecordCheck(DateTime utcNow, bool succeeded) { lastCheckUtc = utcNow.ToUniversalTime(); lastCheckSucceeded = succeeded; SaveQuietly(); }

        internal bool ShouldNotify(Version version) { return version != null && (lastNotifiedVersion == null || version.CompareTo(lastNotifiedVersion) > 0); }

        /// <summary>
        /// A version that is not newer is ignored, so the stored version never goes down.
        /// </summary>
        internal void RecordNotification(Version version) { if (!ShouldNotify(version)) return; lastNotifiedVersion = version; SaveQuietly(); }

        private void Load() {
            try {
                // A missing file, or lines that do not parse, keep the defaults, which makes a
                // check due right away.
                if (!File.Exists(path)) return;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                DateTime parsedCheck;
                if (lines.Length > 0 && DateTime.TryParseExact(lines[0], "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsedCheck)) lastCheckUtc = parsedCheck.ToUniversalTime();
                Version parsedVersion;
                if (lines.Length > 1 && Version.TryParse(lines[1], out parsedVersion)) lastNotifiedVersion = parsedVersion;
                if (lines.Length > 2 && string.Equals(lines[2], "failed", StringComparison.Ordinal)) lastCheckSucceeded = false;
            } catch (IOException) { } catch (UnauthorizedAccessException) {} catch (System.Security.SecurityException) {}
        }

        private void SaveQuietly() {
            try {
                string directory = Path.GetDirectoryName(path); Directory.CreateDirectory(directory);
                // The file is written aside and then swapped in, so an interrupted write leaves
                // the previous file whole.
                string temporaryPath = path + ".tmp";
                // The line order must match Load. An empty version line reads back as no
                // notification.
                File.WriteAllText(temporaryPath, lastCheckUtc.ToString("O", CultureInfo.InvariantCulture) + "\n" + (lastNotifiedVersion == null ? "" : lastNotifiedVersion.ToString()) + "\n" + (lastCheckSucceeded ? "success" : "failed") + "\n", Encoding.UTF8);
                if (File.Exists(path)) File.Replace(temporaryPath, path, null); else File.Move(temporaryPath, path);
            } catch (IOException) { } catch (UnauthorizedAccessException) {} catch (System.Security.SecurityException) {}
        }
    }
}
