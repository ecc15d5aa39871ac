using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Serilog;

namespace BraroRex.Utils
{
    public static class Utilities
    {
        private static ILogger Log = Serilog.Log.ForContext(typeof(Utilities));

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string FileName);

        /// <summary>
        /// Loads a native library from a full path, so later P/Invoke calls by its file name bind to
        /// it. A library that does not load is logged; calls into it fail later where they are made.
        /// </summary>
        public static void LoadUnmanagedLibrary(string Path)
        {
            if (LoadLibrary(Path) == IntPtr.Zero)
            {
                Log.Warning(new Win32Exception(Marshal.GetLastWin32Error()), "Unable to load native library {Path}", Path);
            }
        }
    }
}
