/*
 * Imports kernel32's LoadLibrary and GetProcAddress, to load a native library at run time and find
 * its exports.
 */
using System;
using System.Runtime.InteropServices;

namespace KeyShotSwAddIn {
    internal static class NativeMethods {
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);
    }
}
