// Stand-in for the LongPath library (long-path-aware System.IO wrappers), here delegating to
// System.IO. Only the path members the sources call are provided.
using System;

namespace LongPath
{
    public static class Path
    {
        /// <summary>
        /// The Windows separator, which the callers' patterns use.
        /// </summary>
        public const char DirectorySeparatorChar = '\\';

        public static string Combine(params string[] paths)
        {
            return System.IO.Path.Combine(paths);
        }

        public static string GetFileName(string path)
        {
            return System.IO.Path.GetFileName(path);
        }

        public static string GetFileNameWithoutExtension(string path)
        {
            return System.IO.Path.GetFileNameWithoutExtension(path);
        }

        public static string GetExtension(string path)
        {
            return System.IO.Path.GetExtension(path);
        }

        public static string ChangeExtension(string path, string extension)
        {
            return System.IO.Path.ChangeExtension(path, extension);
        }

        public static string GetDirectoryName(string path)
        {
            return System.IO.Path.GetDirectoryName(path);
        }

        /// <summary>
        /// An empty path (such as Mono's system folder) has an empty root.
        /// </summary>
        public static string GetPathRoot(string path)
        {
            return path == string.Empty ? string.Empty : System.IO.Path.GetPathRoot(path);
        }

        public static char[] GetInvalidFileNameChars()
        {
            return System.IO.Path.GetInvalidFileNameChars();
        }
    }

    public static class Common
    {
        /// <summary>
        /// True for "\\server\share..." (either slash) and "\\?\UNC\server\share...", false for other
        /// device paths such as "\\?\C:\" or "\\.\pipe\name", for drive paths and for null.
        /// </summary>
        public static bool IsPathUnc(string path)
        {
            if (path == null)
            {
                return false;
            }

            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return path.Length > 2
                && IsSeparator(path[0])
                && IsSeparator(path[1])
                && !IsSeparator(path[2])
                && path[2] != '?'
                && path[2] != '.';
        }

        private static bool IsSeparator(char c)
        {
            return c == '\\' || c == '/';
        }
    }
}
