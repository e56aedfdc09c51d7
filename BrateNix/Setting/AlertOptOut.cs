/*
 * Reads and writes the alert opt-out switch under the one detail name HFS. A null, empty or
 * whitespace name throws ArgumentException before any lookup, and any other name goes to
 * ThrowArgumentException.
 */
using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// Alerts the user chose not to see again; "HFS" is the HFS file system warning, false when
    /// missing.
    /// </summary>
    class AlertOptOut : SpecificSettingKeyBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            // ToUpper makes the match ignore case, so "hfs" and "Hfs" both reach the HFS case.
            switch (settingDetail.ToUpper())
            {
                case "HFS":
                    // The fallback is false converted to T, so a bool read gives false and a
                    // string read gives "False".
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(false, typeof(T)), "HFS");
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }

            // Reached only if ThrowArgumentException returns; the break after it leaves C# needing
            // a value, here an empty string converted to T.
            return (T) Convert.ChangeType(string.Empty, typeof(T));
        }

        public override void SetValue<T>(T newValue, string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "HFS":
                    // The value is checked as a boolean before SetRegistryKeyValue is called,
                    // matching the bool that GetValue reads.
                    ValidateIsBoolean(newValue);
                    SetRegistryKeyValue(newValue, "HFS");
                    break;
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }
    }
}
