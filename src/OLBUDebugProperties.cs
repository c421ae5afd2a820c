using System;
using System.IO;

namespace IBuEngHost
{
    /// <summary>
    /// Settings read from OLBUDebug.properties in the working folder, one name=value a line, read
    /// each time one is asked for.
    /// </summary>
    internal static class OLBUDebugProperties
    {
        private const string kPropertiesFileName = "OLBUDebug.properties";

        /// <summary>
        /// The value of the property, or null when the file or the name is absent.
        /// </summary>
        public static string GetOLBUProperty(string name)
        {
            string path = Path.Combine(OnlineBackupConstants.WorkingPath, kPropertiesFileName);
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int pos = line.IndexOf('=');
                    if (pos > 0 && line.Substring(0, pos).Trim() == name)
                    {
                        return line.Substring(pos + 1).Trim();
                    }
                }
            }
            return null;
        }

        public static int GetOLBUDebugPropertyInt(string name, int defaultValue)
        {
            int value;
            return int.TryParse(GetOLBUProperty(name), out value) ? value : defaultValue;
        }

        public static bool GetOLBUDebugPropertyBool(string name, bool defaultValue)
        {
            bool value;
            return bool.TryParse(GetOLBUProperty(name), out value) ? value : defaultValue;
        }
    }
}
