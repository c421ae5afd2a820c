using System;
using System.IO;

namespace IBuEngHost
{
    internal static class OnlineBackupConstants
    {
        /// <summary>
        /// The host's working folder (remote_rules.txt, the log, OLBUDebug.properties), under the
        /// common application data folder; created when missing.
        /// </summary>
        public static string WorkingPath
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Intuit", "DataProtect");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
