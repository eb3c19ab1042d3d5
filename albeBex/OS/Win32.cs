using System;
using System.IO;
using System.Runtime.InteropServices;

namespace albeBex.OS
{
    /// <summary>
    /// The Windows API calls the programs make. Under Mono on Linux, kernel32.dll and user32.dll
    /// are mapped (dllmap) to the stand-in stubs/native/win32.c.
    /// </summary>
    public static class Win32
    {
        private const string LOGTAG = "Win32";

        private const int SW_HIDE = 0;

        private const uint ES_SYSTEM_REQUIRED  = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;
        private const uint ES_CONTINUOUS       = 0x80000000;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        public static void HideConsoleWindow()
        {
            IntPtr consoleWindow = GetConsoleWindow();
            if (consoleWindow != IntPtr.Zero)
                ShowWindow(consoleWindow, SW_HIDE);
        }

        /// <summary>
        /// Keeps the system (and, if asked, the monitors) awake until AllowSystemToSleep.
        /// </summary>
        public static void KeepSystemFromSleeping(bool keepMonitorsAwake)
        {
            uint flags = ES_CONTINUOUS | ES_SYSTEM_REQUIRED | (keepMonitorsAwake ? ES_DISPLAY_REQUIRED : 0);
            if (SetThreadExecutionState(flags) == 0)
                VsLogger.LogError(LOGTAG, $"SetThreadExecutionState(0x{flags:X8}) failed");
        }

        public static void AllowSystemToSleep()
        {
            if (SetThreadExecutionState(ES_CONTINUOUS) == 0)
                VsLogger.LogError(LOGTAG, $"SetThreadExecutionState(0x{ES_CONTINUOUS:X8}) failed");
        }

        /// <summary>
        /// The user's Downloads folder (created if missing).
        /// </summary>
        public static string GetDownloadsPath()
        {
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloads);
            return downloads;
        }
    }
}
