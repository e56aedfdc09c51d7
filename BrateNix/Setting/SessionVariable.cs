/*
 * Keeps one session value, the name of the selected preset, under the detail name SELECTEDPRESET,
 * matched without regard to case. Its read and write use the same stored name.
 */
using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// Values kept for the session: "SelectedPreset" is the name of the selected preset, empty when
    /// missing.
    /// </summary>
    class SessionVariable : SpecificSettingKeyBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "SELECTEDPRESET":
                    // Only the name is stored; the empty fallback means no preset is selected, and
                    // whether the name still matches a preset is not checked here.
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "SelectedPreset");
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
                case "SELECTEDPRESET":
                    // The preset name is checked as a string before it is written under
                    // "SelectedPreset", the same name that GetValue reads.
                    ValidateIsString(newValue);
                    SetRegistryKeyValue(newValue, "SelectedPreset");
                    break;
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }
    }
}
