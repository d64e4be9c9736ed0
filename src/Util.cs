using System;
using System.Reflection;

namespace Util
{
    /// <summary>
    /// Reads what the program's own assembly says of itself
    /// </summary>
    internal static class Manifest
    {
        /// <summary>
        /// The assembly's title
        /// </summary>
        public static String GetTitle()
        {
            return ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute))).Title;
        }

        /// <summary>
        /// The assembly's version
        /// </summary>
        public static String GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// The path of the program's .exe; under Mono the process's main module is mono itself
        /// </summary>
        public static String GetProcessFilePath()
        {
            return Assembly.GetExecutingAssembly().Location;
        }
    }
}
