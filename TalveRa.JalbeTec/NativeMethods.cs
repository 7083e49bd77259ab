using System;
using System.Runtime.InteropServices;

namespace TalveRa.JalbeTec
{
    /// <summary>
    /// The Windows console calls Program makes. Off Windows, App.config maps them to stubs/ConsoleHost.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetConsoleWindow();

        [DllImport("kernel32.dll")]
        internal static extern bool AllocConsole();

        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    }
}
