/*
 * Classifies the running system from Environment.OSVersion: a non-NT platform or a major version
 * other than 10 is OTHER, and build 22000 separates Windows 11 from Windows 10.
 */
using System;

namespace Utilities.OperatingSystem
{
    public static class OSVersionInfo
    {
        /// <summary>
        /// Windows 11 is Windows 10.0 from build 22000 on.
        /// </summary>
        public static OSVersion GetOSVersion()
        {
            var os = Environment.OSVersion;
            if (os.Platform != PlatformID.Win32NT || os.Version.Major != 10)
            {
                return OSVersion.OTHER;
            }
            // For example, build 22631 gives Win11_21H2 and build 19045 gives Win10.
            return os.Version.Build >= 22000 ? OSVersion.Win11_21H2 : OSVersion.Win10;
        }

        public static int GetOSVersionBuild()
        {
            // Gives the build on any platform, even where GetOSVersion returns OTHER.
            return Environment.OSVersion.Version.Build;
        }
    }
}
