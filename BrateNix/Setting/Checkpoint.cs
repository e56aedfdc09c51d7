/*
 * Maps four detail names, matched without regard to case, to the stored checkpoint values.
 * GetValue and SetValue share the same switch, so a name that is written is the same name that is
 * read back. Blank names throw ArgumentException, and unknown names go to ThrowArgumentException.
 */
using System;
using Resources.Types;

namespace BrateNix.Setting
{
    /// <summary>
    /// Checkpoint transfers: the "Enabled" and "AutoEnabled" switches, the "Mode" as the integer
    /// value of a CheckpointMode and the "AutoEnabledSearchPattern"; missing values read as false,
    /// NONE and an empty string.
    /// </summary>
    class Checkpoint : SpecificSettingKeyBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "ENABLED":
                    // Convert.ChangeType(false, typeof(T)) needs a T that false converts to, such
                    // as bool, string or int.
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(false, typeof(T)), "Enabled");
                case "MODE":
                    // Mode is read as an int, with NONE's integer as the fallback, then cast to
                    // CheckpointMode and converted to T; when T is CheckpointMode,
                    // Convert.ChangeType returns the enum unchanged.
                    return (T) Convert.ChangeType((CheckpointMode)
                        GetRegistryValueSpecialization((int) CheckpointMode.NONE, "Mode"), typeof(T));
                case "AUTOENABLED":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(false, typeof(T)), "AutoEnabled");
                case "AUTOENABLEDSEARCHPATTERN":
                    // The search pattern falls back to an empty string, so asking for it as bool
                    // would make Convert.ChangeType throw before the read.
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "AutoEnabledSearchPattern");
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }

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
                case "MODE":
                    ValidateIsOfType<T>(typeof(CheckpointMode));
                    // Convert.ToInt32 stores the enum's underlying integer, which is the same form
                    // the MODE branch of GetValue reads and casts back.
                    SetRegistryKeyValue(Convert.ToInt32(newValue), "Mode");
                    break;
                case "AUTOENABLED":
                    ValidateIsBoolean(newValue);
                    SetRegistryKeyValue(newValue, "AutoEnabled");
                    break;
                case "AUTOENABLEDSEARCHPATTERN":
                    ValidateIsString(newValue);
                    SetRegistryKeyValue(newValue, "AutoEnabledSearchPattern");
                    break;
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }
    }
}
