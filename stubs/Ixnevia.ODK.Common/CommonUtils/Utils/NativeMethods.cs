// Replacement of the client's CommonUtils library type NativeMethods: loads a native library into
// the process (the client's own library, not in this repository): LoadLibrary on Windows, dlopen
// elsewhere.
using System;
using System.Runtime.InteropServices;

namespace IxneVia.Client.CommonUtils.Utils
{
    public static class NativeMethods
    {
        private const int RTLD_NOW = 2;

        /// <summary>The library's handle, or IntPtr.Zero when it cannot be loaded.</summary>
        public static IntPtr LoadLibrary(string fileName)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return Win32LoadLibrary(fileName);
            }
            return dlopen(fileName, RTLD_NOW);
        }

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr Win32LoadLibrary(string fileName);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);
    }
}
