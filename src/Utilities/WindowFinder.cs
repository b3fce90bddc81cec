/*
 * Checks through the Win32 FindWindow call whether a top-level window with an exact title exists.
 */
using System;
using System.Runtime.InteropServices;

namespace Utilities
{
    class WindowFinder
    {
        [DllImport("User32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

        [DllImport("User32.Dll", EntryPoint = "FindWindow", SetLastError = true)]
        static extern IntPtr FindWindowByCaption(IntPtr ZeroOnly, string lpWindowName);

        public static bool Find(string title)
        {
            // Passing a null class name matches on the caption alone.
            return FindWindowByCaption(IntPtr.Zero, title) != IntPtr.Zero;
        }
    }
}
