using System;

namespace Utilities.Formatting
{
    public static class VersionFormatting
    {
        /// <summary>
        /// "major.minor.build", e.g. "23.2.0"; with the patch number the revision follows, e.g.
        /// "23.2.0.40239".
        /// </summary>
        public static string ToFriendlyString(this Version version, bool enablePatchNumber = true)
        {
            var text = $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
            return enablePatchNumber ? $"{text}.{Math.Max(version.Revision, 0)}" : text;
        }
    }
}
