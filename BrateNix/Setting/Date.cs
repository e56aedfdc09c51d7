using System;
using System.Globalization;

namespace BrateNix.Setting
{
    /// <summary>
    /// The date used for date variables: "Current" is a DateTime stored as round-trip ("o") text,
    /// the current time when missing; "Offset" is a TimeSpan stored as "c" text, zero when missing.
    /// </summary>
    class Date : SpecificSettingKeyBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "CURRENT":
                    string current = GetRegistryValueSpecialization(string.Empty, "Current");
                    return (T) Convert.ChangeType(string.IsNullOrEmpty(current)
                        ? DateTime.Now
                        : DateTime.Parse(current, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), typeof(T));
                case "OFFSET":
                    string offset = GetRegistryValueSpecialization(string.Empty, "Offset");
                    return (T) Convert.ChangeType(string.IsNullOrEmpty(offset)
                        ? TimeSpan.Zero
                        : TimeSpan.Parse(offset, CultureInfo.InvariantCulture), typeof(T));
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }

            return (T) Convert.ChangeType(string.Empty, typeof(T));
        }
    }
}
