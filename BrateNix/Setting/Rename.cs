/*
 * Reads and writes the rename pattern under the one detail name PATTERN, matched without regard to
 * case. Blank names throw ArgumentException, and other names go to ThrowArgumentException.
 */
using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// The rename "Pattern"; a missing value reads as an empty string, so the file name is kept.
    /// </summary>
    class Rename : SpecificSettingKeyBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "PATTERN":
                    // T must be a type that an empty string converts to, which in practice means
                    // string; asking for int or bool would make Convert.ChangeType throw on the
                    // empty fallback.
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "Pattern");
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
                case "PATTERN":
                    // The pattern is checked only as a string and written unchanged; its syntax is
                    // not checked in this method.
                    ValidateIsString(newValue);
                    SetRegistryKeyValue(newValue, "Pattern");
                    break;
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }
    }
}
