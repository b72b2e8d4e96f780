using System;
using System.Collections.Generic;
using System.IO;

namespace PowerEdgeMonitor
{
    /// <summary>
    /// The settings.ini in DirectoryPath: [Section] headers, Key=Value lines and ; comments, with
    /// names compared case-insensitively. A missing file or key leaves the caller's default.
    /// </summary>
    internal sealed class Settings
    {
        // A plain field rather than a constant, so tests can point the program at another folder.
        internal static string DirectoryPath = AppContext.BaseDirectory;
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Settings()
        {
            string path = Path.Combine(DirectoryPath, "settings.ini");
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (line.StartsWith(";") || equals <= 0) continue;
                values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public string ServerLabel
        {
            get { return Get("Monitoring", "ServerLabel", Environment.MachineName); }
        }

        public string Get(string section, string key, string defaultValue)
        {
            string value;
            // An empty value counts as unset, so a key left blank in settings.ini keeps its default.
            return values.TryGetValue(section + "\n" + key, out value) && value.Length > 0 ? value : defaultValue;
        }

        public bool Yes(string section, string key, bool defaultValue)
        {
            switch (Get(section, key, "").ToLowerInvariant())
            {
                case "true": case "yes": case "1": return true;
                case "false": case "no": case "0": return false;
                default: return defaultValue;
            }
        }

        public int Number(string section, string key, int defaultValue, int min, int max)
        {
            int value;
            return int.TryParse(Get(section, key, ""), out value) && value >= min && value <= max ? value : defaultValue;
        }

        public static string GetPassword()
        {
            return new Settings().Get("SMTP", "Password", "");
        }
    }
}
