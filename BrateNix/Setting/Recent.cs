/*
 * Stores the recent source and destination lists under two detail names matched without regard to
 * case, with read, write and delete for both. Each method rejects blank names with
 * ArgumentException and sends unknown names to ThrowArgumentException.
 */
using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// The recent "Sources" and "Destinations", each a list of paths joined with '|'; a missing
    /// value reads as an empty string.
    /// </summary>
    class Recent : SpecificSettingKeyBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "SOURCES":
                    // The joined list comes back as one string; an empty fallback means no
                    // entries, and splitting on '|' is left to the caller.
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "Sources");
                case "DESTINATIONS":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "Destinations");
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }

            // Reached only if ThrowArgumentException returns; C# needs a value after the break.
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
                case "SOURCES":
                    // Only the string type is checked and the value is written as given, so the
                    // caller joins the paths with '|' before passing them in.
                    ValidateIsString(newValue);
                    SetRegistryKeyValue(newValue, "Sources");
                    break;
                case "DESTINATIONS":
                    ValidateIsString(newValue);
                    SetRegistryKeyValue(newValue, "Destinations");
                    break;
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }

        /// <summary>
        /// Deleting removes a list's stored value, after which GetValue returns the empty fallback
        /// again.
        /// </summary>
        public override void DeleteValue(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "SOURCES":
                    DeleteRegistryKeyValue("Sources");
                    break;
                case "DESTINATIONS":
                    // Each list is deleted on its own, so clearing both takes two calls.
                    DeleteRegistryKeyValue("Destinations");
                    break;
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }
    }
}
