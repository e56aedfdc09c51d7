/*
 * Stores the Connect switch and its two text values under detail names matched without regard to
 * case through ToUpper. Each SetValue branch checks the value's type before writing: a boolean for
 * ENABLED and a string for the other two.
 */
using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// Remote progress through Connect: the "Enabled" switch (off when missing), the "ClientName"
    /// shown to Connect and the "ReleaseType", a release channel name or a custom server URL (both
    /// empty when missing).
    /// </summary>
    class Connect : SpecificSettingKeyBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                // Null, empty or whitespace-only names are rejected here, which also keeps ToUpper
                // from being called on null.
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "ENABLED":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(false, typeof(T)), "Enabled");
                case "CLIENTNAME":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "ClientName");
                case "RELEASETYPE":
                    // ReleaseType is returned as stored, with no parsing, so a channel name and a
                    // URL come back the same way.
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "ReleaseType");
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }

            // Reached only if ThrowArgumentException returns; C# needs a value after the switch's
            // break.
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
                case "ENABLED":
                    ValidateIsBoolean(newValue);
                    SetRegistryKeyValue(newValue, "Enabled");
                    break;
                case "CLIENTNAME":
                    ValidateIsString(newValue);
                    SetRegistryKeyValue(newValue, "ClientName");
                    break;
                case "RELEASETYPE":
                    // The string check is the same for channel names and URLs, and the two forms
                    // are not told apart on write.
                    ValidateIsString(newValue);
                    SetRegistryKeyValue(newValue, "ReleaseType");
                    break;
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }
    }
}
