using System;
using System.Runtime.InteropServices;

namespace Bramezo.Trip.TripSql.Install
{
    /// <summary>
    /// Facts about the operating system.
    /// </summary>
    static class Win32OSInfo
    {
        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }

    /// <summary>
    /// Tells the running programs that the system settings changed.
    /// </summary>
    static class Win32Notifications
    {
        private const int HWND_BROADCAST = 0xffff;
        private const int WM_SETTINGCHANGE = 0x001A;
        private const int SMTO_ABORTIFHUNG = 0x0002;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, string lParam, int flags, int timeout, out IntPtr result);

        /// <summary>
        /// Broadcasts WM_SETTINGCHANGE for "Environment", so new processes see the changed PATH.
        /// </summary>
        public static void EnvironmentChanged()
        {
            IntPtr result;
            SendMessageTimeout((IntPtr)HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, "Environment", SMTO_ABORTIFHUNG, 5000, out result);
        }
    }
}
