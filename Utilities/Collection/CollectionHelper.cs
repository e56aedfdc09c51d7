using System;
using System.Linq;

namespace Utilities.Collection
{
    public static class CollectionHelper
    {
        /// <summary>
        /// True when the value equals one of the given values.
        /// </summary>
        public static bool In<T>(this T value, params T[] values)
        {
            return values.Contains(value);
        }

        /// <summary>
        /// True when the text equals one of the given texts under the comparison.
        /// </summary>
        public static bool In(this string value, StringComparison comparison, params string[] values)
        {
            return values.Any(candidate => string.Equals(value, candidate, comparison));
        }
    }
}
