/*
 * Reads and writes the one filter value under the detail name RULES, matched without regard to
 * case. Blank names throw ArgumentException, and other names go to ThrowArgumentException.
 */
using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// The filter "Rules" as a JSON array; a missing value reads as an empty string, meaning no
    /// rules.
    /// </summary>
    class Filter : SpecificSettingKeyBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "RULES":
                    // The JSON text is returned as stored and unparsed, so a caller has to handle
                    // the empty fallback as well as an array.
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "Rules");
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
                case "RULES":
                    // Only the string type is checked, and the text is not parsed as JSON in this
                    // method, so malformed rules are written as given.
                    ValidateIsString(newValue);
                    SetRegistryKeyValue(newValue, "Rules");
                    break;
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }
    }
}
