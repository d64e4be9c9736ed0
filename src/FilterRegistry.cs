using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;
using SolroNor.IFilter;

[ComVisible(false)]
public static class FilterRegistry
{
    private sealed class FilterEntry
    {
        public String Key;
        public String Value;

        public FilterEntry(String sGUID, String sModule)
        {
            this.Key = sGUID;
            this.Value = sModule;
        }
    }

    static Dictionary<String, FilterEntry> ifiltersByExtension = new Dictionary<String, FilterEntry>();

    /// <summary>
    /// Loads the IFilter registered for the file's extension and gives it the file
    /// </summary>
    /// <param name="path">The path to the file; its extension determines the filter</param>
    /// <returns>The initialized filter; null when no filter is registered for the extension</returns>
    public static IFilter LoadIFilter(String path)
    {
        String extension = Path.GetExtension(path).ToLowerInvariant();
        FilterEntry entry;
        // Only successful lookups are cached, keyed by the lowercased extension, so an extension
        // without a filter is looked up in the registry again on every call.
        if (!ifiltersByExtension.TryGetValue(extension, out entry))
        {
            // Lookup chain: extension, then its persistent handler, then the filter CLSID under
            // that handler, then the module path of that CLSID. Any missing link gives null, and
            // an empty extension never finds a filter.
            String handler = extension.Length == 0 ? null : ReadDefaultValue(extension + @"\PersistentHandler");
            String filterClsid = handler == null ? null : ReadDefaultValue(@"CLSID\" + handler + @"\PersistentAddinsRegistered\{89BCB740-6119-101A-BCB7-00DD010655AF}");
            String module = filterClsid == null ? null : ReadDefaultValue(@"CLSID\" + filterClsid + @"\InprocServer32");
            if (module == null)
            {
                return null;
            }
            entry = new FilterEntry(filterClsid, module);
            ifiltersByExtension[extension] = entry;
        }

        // Key holds the filter CLSID and Value the module path.
        IFilter filter = LibraryUnloader.GetFilter(entry.Value, entry.Key);
        if (filter != null)
        {
            ((IPersistFile)filter).Load(path, 0);
            UInt32 flags;
            filter.Init(0, 0, IntPtr.Zero, out flags);
        }
        return filter;
    }

    private static String ReadDefaultValue(String keyPath)
    {
        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(keyPath))
        {
            // Reads the key's default value; a missing key or a non-string value gives null.
            return key == null ? null : key.GetValue(null) as String;
        }
    }

    /// <summary>
    /// Exception occurred while loading the ifilter.
    /// </summary>
    public sealed class FilterLoadException : Exception
    {
        /// <summary>
        /// Create an instance of the exception
        /// </summary>
        /// <param name="message">The error string that explains the reason for the exception.</param>
        public FilterLoadException(String message)
            : base(message)
        {
        }
    }
}
