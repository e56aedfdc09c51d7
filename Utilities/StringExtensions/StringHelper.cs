using System;
using System.Linq;

namespace Utilities.StringExtensions
{
    public static class StringHelper
    {
        /// <summary>
        /// A copy of the text that shares no instance with it; null stays null.
        /// </summary>
        public static string SafeStringCopy(string value)
        {
            return value == null ? null : new string(value.ToCharArray());
        }

        public static bool ContainsAny(this string value, StringComparison comparison, params string[] parts)
        {
            return parts.Any(part => value.IndexOf(part, comparison) >= 0);
        }

        public static bool StartsWithAny(this string value, StringComparison comparison, params string[] parts)
        {
            return parts.Any(part => part.Length > 0 && value.StartsWith(part, comparison));
        }

        public static bool EndsWithAny(this string value, StringComparison comparison, params string[] parts)
        {
            return parts.Any(part => part.Length > 0 && value.EndsWith(part, comparison));
        }

        /// <summary>
        /// The lowest position at which one of the parts stands, or -1.
        /// </summary>
        public static int FirstIndexOf(this string value, StringComparison comparison, params string[] parts)
        {
            var positions = parts.Select(part => value.IndexOf(part, comparison)).Where(position => position >= 0).ToList();
            return positions.Count == 0 ? -1 : positions.Min();
        }

        /// <summary>
        /// Removes the first of the parts that the text starts with.
        /// </summary>
        public static string TrimStartAny(this string value, StringComparison comparison, params string[] parts)
        {
            var part = parts.FirstOrDefault(p => p.Length > 0 && value.StartsWith(p, comparison));
            return part == null ? value : value.Substring(part.Length);
        }

        /// <summary>
        /// Removes the first of the parts that the text ends with.
        /// </summary>
        public static string TrimEndAny(this string value, StringComparison comparison, params string[] parts)
        {
            var part = parts.FirstOrDefault(p => p.Length > 0 && value.EndsWith(p, comparison));
            return part == null ? value : value.Substring(0, value.Length - part.Length);
        }

        /// <summary>
        /// Replaces every occurrence of oldValue under the comparison.
        /// </summary>
        public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(oldValue))
            {
                return value;
            }

            var position = value.IndexOf(oldValue, comparison);
            while (position >= 0)
            {
                value = value.Substring(0, position) + newValue + value.Substring(position + oldValue.Length);
                position = value.IndexOf(oldValue, position + (newValue ?? string.Empty).Length, comparison);
            }
            return value;
        }

        /// <summary>
        /// Replaces like Replace above and tells whether anything was replaced.
        /// </summary>
        public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison, out bool replaced)
        {
            var result = value.Replace(oldValue, newValue, comparison);
            replaced = !string.Equals(result, value, StringComparison.Ordinal);
            return result;
        }

        /// <summary>
        /// Collapses each run of one of the parts into a single one: "a__b" with "_" gives "a_b".
        /// </summary>
        public static string RemoveDoubleCharacters(this string value, params string[] parts)
        {
            foreach (var part in parts.Where(p => !string.IsNullOrEmpty(p)))
            {
                while (value.Contains(part + part))
                {
                    value = value.Replace(part + part, part);
                }
            }
            return value;
        }

        /// <summary>
        /// Collapses runs of backslashes into one.
        /// </summary>
        public static string RemoveDoublePathSeparators(this string value)
        {
            return value.RemoveDoubleCharacters("\\");
        }
    }

    /// <summary>
    /// SafeStringCopy called on a text.
    /// </summary>
    public static class StringCopyExtensions
    {
        public static string SafeStringCopy(this string value)
        {
            return StringHelper.SafeStringCopy(value);
        }
    }
}
