using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace IBuEngHost
{
    internal static class NativeLoadWin32Lib
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetDllDirectory(int nBufferLength, StringBuilder lpBuffer);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        /// <summary>
        /// Loads the library and answers its module handle; throws when it can't be loaded.
        /// </summary>
        public static IntPtr LoadNativeLibrary(string path)
        {
            IntPtr module = LoadLibrary(path);
            if (module == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "LoadLibrary failed for " + path);
            }
            return module;
        }

        /// <summary>
        /// Answers the address of the export; throws when the library has no such export.
        /// </summary>
        public static IntPtr GetMethodAddress(IntPtr module, string name)
        {
            IntPtr address = GetProcAddress(module, name);
            if (address == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "GetProcAddress failed for " + name);
            }
            return address;
        }
    }
}
