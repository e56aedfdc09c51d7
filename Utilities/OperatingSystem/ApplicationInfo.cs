/*
 * Gives the file path and assembly version of the entry assembly, or of the assembly holding this
 * code when GetEntryAssembly returns null.
 */
using System;
using System.Reflection;

namespace Utilities.OperatingSystem
{
    /// <summary>
    /// The running program's file and version.
    /// </summary>
    public static class ApplicationInfo
    {
        private static Assembly Application => Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        public static string ApplicationLocation => Application.Location;

        public static Version ApplicationVersion => Application.GetName().Version;
    }
}
