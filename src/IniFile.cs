using System;
using System.IO;

namespace ApiCal_Upgrade_Utility.IniFileModel
{
    /// <summary>
    /// Reads settings from the ini file named after the program and kept beside it. Parsed in
    /// managed code so that it also runs where the Windows profile functions are missing.
    /// </summary>
    public static class IniFile
    {
        // Public Methods

        public static string ReadString(string section, string key, string defaultValue)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                typeof(IniFile).Assembly.GetName().Name + ".ini");
            if (!File.Exists(path)) return defaultValue;

            string currentSection = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                }
                // Section and key names are matched without regard to case, as Windows does.
                else if (equals > 0 &&
                         string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase) &&
                         string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(equals + 1).Trim();
                }
            }
            return defaultValue;
        }
    }
}
