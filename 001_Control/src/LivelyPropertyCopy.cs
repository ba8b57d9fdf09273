using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ShallowSeaControl
{
    // Completes a monitor's saved LivelyProperties.json with definitions that an
    // older wallpaper package did not have, taking them from the current package
    // and never touching a value the user already saved.
    internal static class LivelyPropertyCopy
    {
        internal static void EnsureSpecies3Properties(string userProperties, string packageProperties)
        {
            Ensure(userProperties, packageProperties, "species3Enabled", "species3Speed");
        }

        internal static void EnsureReefFishProperties(string userProperties, string packageProperties)
        {
            Ensure(userProperties, packageProperties,
                "species4Enabled", "species5Enabled", "species6Enabled", "species7Enabled", "species8Enabled", "species9Enabled",
                "species4Speed", "species5Speed", "species6Speed", "species7Speed", "species8Speed", "species9Speed");
        }

        internal static void EnsureFrameRateProperty(string userProperties, string packageProperties)
        {
            Ensure(userProperties, packageProperties, "frameRateMode");
        }

        internal static void EnsureLeaseProperty(string userProperties, string packageProperties)
        {
            Ensure(userProperties, packageProperties, "licenseLease");
        }

        internal static void EnsureCastNetProperty(string userProperties, string packageProperties)
        {
            Ensure(userProperties, packageProperties, "castNet");
        }

        internal static void EnsureFishingGearProperties(string userProperties, string packageProperties)
        {
            Ensure(userProperties, packageProperties, "fishingNetLevel", "fishingCannonLevel");
        }

        internal static void EnsureReefExtensionProperty(string userProperties, string packageProperties)
        {
            Ensure(userProperties, packageProperties, "reefExtension");
        }

        internal static bool HasLeaseValue(string userProperties, string lease)
        {
            return HasValue(userProperties, "licenseLease", lease);
        }

        internal static bool HasReefExtensionValue(string userProperties, string value)
        {
            return HasValue(userProperties, "reefExtension", value);
        }

        private static void Ensure(string userProperties, string packageProperties, params string[] names)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> user = serializer.Deserialize<Dictionary<string, object>>(
                File.ReadAllText(userProperties, Encoding.UTF8));
            if (user == null) throw new InvalidDataException("壁纸属性文件无效。");
            Dictionary<string, object> package = null;
            bool changed = false;
            foreach (string name in names)
            {
                if (user.ContainsKey(name)) continue;
                if (package == null)
                {
                    package = serializer.Deserialize<Dictionary<string, object>>(
                        File.ReadAllText(packageProperties, Encoding.UTF8));
                    if (package == null) throw new InvalidDataException("壁纸包属性文件无效。");
                }
                object definition;
                if (!package.TryGetValue(name, out definition))
                    throw new InvalidDataException("壁纸包缺少属性：" + name);
                user[name] = definition;
                changed = true;
            }
            if (!changed) return;
            string temporary = userProperties + ".tmp";
            File.WriteAllText(temporary, serializer.Serialize(user), new UTF8Encoding(false));
            File.Copy(temporary, userProperties, true);
            File.Delete(temporary);
        }

        private static bool HasValue(string userProperties, string name, string expected)
        {
            try
            {
                Dictionary<string, object> user = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(userProperties, Encoding.UTF8));
                object entry;
                object value;
                Dictionary<string, object> definition = user != null && user.TryGetValue(name, out entry)
                    ? entry as Dictionary<string, object> : null;
                return definition != null && definition.TryGetValue("value", out value) &&
                    String.Equals(value as string, expected, StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }
    }
}
