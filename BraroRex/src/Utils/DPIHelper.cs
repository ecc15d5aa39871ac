/*
 * Reads the horizontal DPI of a device context for the whole screen and divides it by the 96 DPI
 * baseline to give a scale factor.
 */
using System;
using System.Runtime.InteropServices;

namespace BraroRex.Utils
{
    public static class DPIHelper
    {
        private const int LOGPIXELSX = 88;

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr HWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr HWnd, IntPtr HDC);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr HDC, int Index);

        /// <summary>
        /// Display scale of the screen: its horizontal DPI over 96, e.g. 1.5 at 144 DPI.
        /// </summary>
        public static double GetDpiFactor()
        {
            IntPtr ScreenDC = GetDC(IntPtr.Zero);
            try
            {
                return GetDeviceCaps(ScreenDC, LOGPIXELSX) / 96.0;
            }
            finally
            {
                // The finally block gives the screen DC back even if the read fails, so no call
                // keeps a DC held.
                ReleaseDC(IntPtr.Zero, ScreenDC);
            }
        }
    }
}
