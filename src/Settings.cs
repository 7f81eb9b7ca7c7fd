/*
 * Keeps key=value preferences in a case-insensitive dictionary, filled from a text file when the
 * object is built and written back whole by Save. The typed getters parse stored strings and fall
 * back to a default when a key is missing or unreadable. The typed setters store invariant text
 * that those getters read back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TorviTec.GpuLab
{
    /// <summary>
    /// Preferências da máquina de trabalho (%APPDATA%\TorviTec\GPU Lab\settings.ini).
    /// </summary>
    public class Settings
    {
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Settings(string path)
        {
            this.path = path;
            // A missing file gives an empty set, and every getter then returns its fallback.
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                // Lines without "=", lines starting with "=" and lines starting with "#" are
                // skipped. A later duplicate key overwrites an earlier one, and "a = b" gives key
                // "a" with value "b".
                if (eq <= 0 || line.StartsWith("#")) continue;
                values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public static Settings Load()
        {
            return new Settings(AppInfo.SettingsFile);
        }

        public string Get(string key, string fallback = "")
        {
            string v;
            return values.TryGetValue(key, out v) ? v : fallback;
        }

        public int GetInt(string key, int fallback)
        {
            int v;
            // Invariant integers only: "12" gives 12, while "1.5" or a missing key gives the
            // fallback.
            return int.TryParse(Get(key, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        public bool GetBool(string key, bool fallback)
        {
            string v = Get(key, string.Empty);
            // Only "1", "0", "true" and "false" are recognised. Anything else, such as "yes",
            // gives the fallback.
            if (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return fallback;
        }

        /// <summary>
        /// Null becomes empty, and line breaks become spaces, so a value cannot spill onto a new
        /// line and be read back as a separate key.
        /// </summary>
        public void Set(string key, string value) { values[key] = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " "); }
        public void Set(string key, int value) { Set(key, value.ToString(CultureInfo.InvariantCulture)); }
        public void Set(string key, bool value) { Set(key, value ? "1" : "0"); }

        public void Save()
        {
            // The header starts with "#", so the loader skips it. Save does not create the folder,
            // so the write fails if it is missing.
            var sb = new StringBuilder("# " + AppInfo.Name + "\r\n");
            foreach (var kv in values) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }
    }
}
