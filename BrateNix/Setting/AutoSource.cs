/*
 * Setting with three named details, each stored as its own registry value under this setting's
 * key: two boolean flags and a search pattern string. Detail names are matched case-insensitively
 * because both methods upper-case them before the switch, but the registry value names used are
 * always the fixed mixed-case ones. Null or whitespace detail names are rejected before any
 * registry access.
 */
using System;
using Utilities.Formatting;

namespace BrateNix.Setting
{
    class AutoSource : SpecificSettingKeyBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "RECENTENABLED":
                    // RecentEnabled falls back to false and Enabled to true when no registry value
                    // exists yet.
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(false, typeof(T)), "RecentEnabled");
                case "ENABLED":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(true, typeof(T)), "Enabled");
                case "SEARCHPATTERN":
                    // This default pattern must stay identical to the one SetValue writes for
                    // empty input; changing only one makes an unset pattern and a cleared pattern
                    // differ.
                    return GetRegistryValueSpecialization((T) Convert.ChangeType("UNTITLED\\DCIM;ARRI UDF;A*_*;B*_*;CANON\\CLIPS\\REEL*", typeof(T)), "SearchPattern");

                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
            return (T) Convert.ChangeType(string.Empty, typeof (T));
        }

        public override void SetValue<T>(T newValue, string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "RECENTENABLED":
                    ValidateIsOfType<T>(typeof(bool));
                    SetRegistryKeyValue(newValue, "RecentEnabled");
                    break;
                case "ENABLED":
                    ValidateIsOfType<T>(typeof(bool));
                    SetRegistryKeyValue(newValue, "Enabled");
                    break;
                case "SEARCHPATTERN":
                    ValidateIsOfType<T>(typeof(string));
                    // An empty pattern is replaced by the built-in default rather than stored
                    // empty, so a later read returns the default.
                    if (string.IsNullOrEmpty(newValue.ToString()))
                    {
                        // Use default value if no value is provided
                        SetRegistryKeyValue("UNTITLED\\DCIM;ARRI UDF;A*_*;B*_*;CANON\\CLIPS\\REEL*", "SearchPattern");
                    }
                    else
                    {
                        // Other input goes through the CharacterFormatting helper before storing,
                        // so the stored value can differ from what was passed in.
                        SetRegistryKeyValue(CharacterFormatting.RemoveForbiddenFolderCharactersExceptWildCard(newValue.ToString(), true), "SearchPattern");
                    }
                    break;

                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }
    }
}
