using System;
using System.IO;

namespace IBuEngHost
{
    internal static class IBuEngHostDefs
    {
        private const string kIBuEngDllName = "IBuEng.dll";

        /// <summary>
        /// The folder of the backup engine's libraries: the host's own folder, where its config
        /// file also lives.
        /// </summary>
        public static string GetBuEngDllPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static string GetIBuEngDllPath()
        {
            return Path.Combine(GetBuEngDllPath(), kIBuEngDllName);
        }

        /// <summary>
        /// The shadow-copy flavour of this OS: 5.1 is XP (32-bit only), 5.2 is Server 2003, 6.0
        /// and later Vista's; anything else, including every OS that is not Windows NT, is
        /// ARCH_INVALID.
        /// </summary>
        public static PlatformVssType GetNativePlatformType()
        {
            OperatingSystem os = Environment.OSVersion;
            OSArch arch = Environment.Is64BitOperatingSystem ? OSArch.Bit64 : OSArch.Bit32;

            if (os.Platform != PlatformID.Win32NT)
            {
                return PlatformVssType.ARCH_INVALID;
            }
            if (os.Version.Major == 5 && os.Version.Minor == 1)
            {
                return arch == OSArch.Bit32 ? PlatformVssType.XP_X86 : PlatformVssType.ARCH_INVALID;
            }
            if (os.Version.Major == 5 && os.Version.Minor == 2)
            {
                return arch == OSArch.Bit32 ? PlatformVssType.W2K3_X86 : PlatformVssType.W2K3_X64;
            }
            if (os.Version.Major >= 6)
            {
                return arch == OSArch.Bit32 ? PlatformVssType.VISTA_X86 : PlatformVssType.VISTA_x64;
            }
            return PlatformVssType.ARCH_INVALID;
        }
    }
}
