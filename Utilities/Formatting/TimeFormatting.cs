using System;

namespace Utilities.Formatting
{
    public static class TimeFormatting
    {
        /// <summary>
        /// "h:mm:ss", with the days counted in the hours, e.g. "26:03:09".
        /// </summary>
        public static string ToFormattedString(this TimeSpan timeSpan)
        {
            return $"{(int)timeSpan.TotalHours}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
        }
    }
}
