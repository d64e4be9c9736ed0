using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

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
