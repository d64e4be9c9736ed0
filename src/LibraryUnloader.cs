/*
 * Creates IFilter COM objects straight from the DLL that the registry names, without COM's own
 * class activation. GetFilter loads the library, records its handle in one static tracker, looks
 * up the library's DllGetClassObject export, asks it for a class factory for the filter's CLSID
 * and has that factory create an IFilter. Recorded handles are only freed when the tracker is
 * finalized, so a library stays loaded while filters made from it may still be in use.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SolroNor.IFilter;

internal static class LibraryUnloader
{
    private static LibraryHandleTracker handleTracker = new LibraryHandleTracker();

    /// <summary>
    /// Loads the filter's library, keeps its handle until the program ends and creates the filter through the library's class factory
    /// </summary>
    /// <param name="dllName">The library the filter's InprocServer32 key names</param>
    /// <param name="filterClsid">The filter's CLSID</param>
    /// <returns>The filter; null when the library does not serve that class</returns>
    public static IFilter GetFilter(String dllName, String filterClsid)
    {
        IntPtr dllHandle = NativeMethods.LoadLibrary(dllName);
        if (dllHandle == IntPtr.Zero)
        {
            throw new FilterRegistry.FilterLoadException("Can't load " + dllName);
        }
        // The handle is recorded before any lookup, so it is freed later even when the factory
        // request below fails; a repeated call for the same library records the handle again,
        // matching each LoadLibrary with one FreeLibrary.
        handleTracker.Add(dllHandle);

        GetClassObjectDelegate getClassObject = (GetClassObjectDelegate)Marshal.GetDelegateForFunctionPointer(
            NativeMethods.GetProcAddress(dllHandle, "DllGetClassObject"), typeof(GetClassObjectDelegate));
        Guid classId = new Guid(filterClsid);
        Guid factoryId = typeof(IClassFactory).GUID;
        Object factory;
        // A nonzero HRESULT means the library does not serve this CLSID or factory; null is
        // returned rather than an exception, and FilterRegistry hands that null on as the result.
        if (getClassObject(ref classId, ref factoryId, out factory) != 0)
        {
            return null;
        }

        Guid filterId = typeof(IFilter).GUID;
        Object filter;
        ((IClassFactory)factory).CreateInstance(null, ref filterId, out filter);
        return (IFilter)filter;
    }

    private sealed class LibraryHandleTracker
    {
        private List<IntPtr> refList = new List<IntPtr>();

        public LibraryHandleTracker()
        {
        }

        public void Add(IntPtr handle)
        {
            refList.Add(handle);
        }

        /// <summary>
        /// Frees every recorded handle; an exception from one handle is swallowed so the loop still
        /// reaches the rest.
        /// </summary>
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

    /// <summary>
    /// Only CreateInstance is declared; as the first method after IUnknown it lands in the right
    /// vtable slot, so any added member must follow the interface's own order.
    /// </summary>
    [ComImport]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IClassFactory
    {
        void CreateInstance([MarshalAs(UnmanagedType.Interface)] Object pUnkOuter, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out Object ppvObject);
    }

    /// <summary>
    /// Matches the DllGetClassObject export: class id and requested interface id in, the object
    /// out, and the HRESULT as the result.
    /// </summary>
    private delegate Int32 GetClassObjectDelegate(
        ref Guid rclsid,
        ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out Object ppunk);
}
