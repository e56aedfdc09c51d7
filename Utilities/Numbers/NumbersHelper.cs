using System;

namespace Utilities.Numbers
{
    public static class NumbersHelper
    {
        private static readonly Random m_Random = new Random();

        /// <summary>
        /// A random number from minimum up to, but not including, maximum.
        /// </summary>
        public static int GetRandomNumber(int minimum, int maximum)
        {
            lock (m_Random)
            {
                return m_Random.Next(minimum, maximum);
            }
        }

        /// <summary>
        /// True when the text is a whole number.
        /// </summary>
        public static bool IsNumeric(string value)
        {
            return long.TryParse(value, out _);
        }
    }
}
