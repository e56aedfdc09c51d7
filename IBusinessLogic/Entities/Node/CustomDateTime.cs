using System;
using System.ComponentModel.Design;
using BrateNix;

namespace IBusinessLogic.Entities.Node
{
    /// <summary>
    /// Date and time split into numeric fields that are formatted one at a time.
    /// </summary>
    public class CustomDateTime
    {

        public int Year { get; private set; }
        public int Month { get; private set; }
        public int Day { get; private set; }
        public int Hour { get; private set; }
        public int Minute { get; private set; }
        public int Second { get; private set; }
        public int Millisecond { get; private set; }

        /// <summary>
        /// Reads the "Current" and "Offset" values of the "Date" setting. A stored date other than
        /// today is used as is. Otherwise the day comes from the time minus the offset, so 02:00
        /// today with a 06:00 offset yields yesterday. Hour, Minute and Second come from the
        /// stored time without the offset; on such a day before, the hour counts on past 24, so
        /// 02:00 gives 26.
        /// </summary>
        public CustomDateTime()
        {
            var dateTime = SettingProvider.Instance.GetSetting("Date").GetValue<DateTime>("Current");
            var dayOffset = SettingProvider.Instance.GetSetting("Date").GetValue<TimeSpan>("Offset");

            TimeSpan currentTime = dateTime.TimeOfDay;
            Hour = currentTime.Hours;
            Minute = currentTime.Minutes;
            Second = currentTime.Seconds;

            if (dateTime.Date != DateTime.Today)
            {
                Year = dateTime.Year;
                Month = dateTime.Month;
                Day = dateTime.Day;
                return;
            }

            //If the current time is smaller then the offset, they are from a different date
            dateTime = dateTime.Subtract(dayOffset);
            Year = dateTime.Year;
            Month = dateTime.Month;
            Day = dateTime.Day;

            //the day is the one before, so its hours count on past 24 in case the current time is less then the offset
            if (currentTime < dayOffset)
            {
                Hour += 24;
            }
        }

        public CustomDateTime(DateTime dateTime)
        {
            Year = dateTime.Year;
            Month = dateTime.Month;
            Day = dateTime.Day;
            Hour = dateTime.Hour;
            Minute = dateTime.Minute;
            Second = dateTime.Second;
            Millisecond = dateTime.Millisecond;
        }

        /// <summary>
        /// Only the listed single-field formats are recognized. Any other value, null included,
        /// gives zero-padded "yyyy-MM-dd". "yy" keeps the last two digits of the year, and "ff"
        /// pads to two digits, so values above 99 print in full.
        /// </summary>
        public string ToString(string format = null)
        {
            switch (format)
            {
                case "yyyy":
                    return (Year).ToString("D4");
                case "yy":
                    return (Year % 100).ToString("D2");
                case "MM":
                    return (Month).ToString("D2");

                case "dd":
                    return (Day).ToString("D2");

                case "HH":
                    return (Hour).ToString("D2");

                case "mm":
                    return (Minute).ToString("D2");

                case "ss":
                    return (Second).ToString("D2");

                case "ff":
                    return (Millisecond).ToString("D2");

                default:
                    return $"{Year:D4}-{Month:D2}-{Day:D2}";
            }
        }
    }
}
