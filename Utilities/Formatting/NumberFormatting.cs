namespace Utilities.Formatting
{
    public static class NumberFormatting
    {
        /// <summary>
        /// The number with a leading zero below 10, e.g. "07".
        /// </summary>
        public static string EnsureTwoDigits(this int value)
        {
            return value.ToString("D2");
        }
    }
}
