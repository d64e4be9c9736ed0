using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal static class LibraryUnloader
{
    private static LibraryHandleTracker handleTracker = new LibraryHandleTracker();

    private sealed class LibraryHandleTracker
    {
        private List<IntPtr> refList = new List<IntPtr>();

        public LibraryHandleTracker()
        {
        }

        ~LibraryHandleTracker()
        {
            foreach (IntPtr ptr in refList)
            {
                try
                {
                    NativeMethods.FreeLibrary(ptr);
                }
                catch
                {
                }
            }
        }
    }

    private sealed class NativeMethods
    {
        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
    }

    private delegate Int32 GetClassObjectDelegate(
        ref Guid rclsid,
        ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out Object ppunk);
}
