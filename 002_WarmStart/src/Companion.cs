using System;
using System.Collections.Generic;
using System.IO;

namespace WarmStart
{
    // What the Harmony part reaches the core through: the log, the folder, the settings, whether the
    // expansions were handed, and the reports and the keeping that it hands back to Warm.
    public static class Companion
    {
        public static bool Handed;
        public static Func<string> IconsReport, TablesReport, WordsReport;
        public static Action IconsKeep;

        public static string Folder { get { return Warm.Folder; } }
        public static void Log(string line) { Warm.Log(line); }

        public static bool WantsIcons { get { return Kept("icons") != "false"; } }
        public static bool WantsTables { get { return Kept("tables") != "false"; } }

        private static Dictionary<string, string> settings;

        // A setting's value, or null. The settings are the "name = value" lines of settings.txt in the
        // folder, read once; any other line is passed over.
        public static string Kept(string name)
        {
            if (settings == null)
            {
                settings = new Dictionary<string, string>(StringComparer.Ordinal);
                string file = Folder + "settings.txt";
                if (File.Exists(file))
                    foreach (string line in File.ReadAllLines(file))
                    {
                        int eq = line.IndexOf('=');
                        string key = eq < 0 ? "" : line.Substring(0, eq).Trim();
                        if (key.Length > 0) settings[key] = line.Substring(eq + 1).Trim();
                    }
            }
            string value;
            return settings.TryGetValue(name, out value) ? value : null;
        }
    }
}
