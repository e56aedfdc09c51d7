/*
 * Handles two onboarding values, each with its own set of operations: WHATSNEWVERSION can be read
 * and written, while OFFSHOOTFIRSTLAUNCH can only be written and deleted. Using a name with an
 * operation that has no case for it falls through to ThrowArgumentException.
 */
using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// Onboarding state: the "OffShootFirstLaunch" flag (set on upgrade and removed by the
    /// onboarding dialog; never read) and the "WhatsNewVersion" last shown (empty when missing).
    /// </summary>
    class Onboarding : SpecificSettingKeyBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            // OFFSHOOTFIRSTLAUNCH has no case here, so a read of it goes to the default branch,
            // just like an unknown name.
            switch (settingDetail.ToUpper())
            {
                case "WHATSNEWVERSION":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "WhatsNewVersion");
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }

            // Reached only if ThrowArgumentException returns, since the break after it leaves C#
            // needing a value.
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
                case "OFFSHOOTFIRSTLAUNCH":
                    ValidateIsBoolean(newValue);
                    SetRegistryKeyValue(newValue, "OffShootFirstLaunch");
                    break;
                case "WHATSNEWVERSION":
                    ValidateIsString(newValue);
                    SetRegistryKeyValue(newValue, "WhatsNewVersion");
                    break;
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }

        /// <summary>
        /// Deletion is offered only for the first-launch flag; WHATSNEWVERSION falls to the default
        /// branch here and can only be overwritten through SetValue.
        /// </summary>
        public override void DeleteValue(string settingDetail)
        {
            // As in the other methods, a null, empty or whitespace name throws before ToUpper is
            // called.
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "OFFSHOOTFIRSTLAUNCH":
                    DeleteRegistryKeyValue("OffShootFirstLaunch");
                    break;
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }
    }
}
