/*
 * Reads and writes the sidecar switch under the one detail name MHL, matched without regard to
 * case. Blank names throw ArgumentException, and other names go to ThrowArgumentException.
 */
using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// Which sidecars are written; "MHL" is the MHL sidecar switch, false when missing.
    /// </summary>
    class Sidecar : SpecificSettingKeyBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "MHL":
                    // The fallback is false converted to T, so when nothing is stored a bool read
                    // gives false and a string read gives "False".
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(false, typeof(T)), "MHL");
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
                case "MHL":
                    // Only booleans are accepted, the same type GetValue returns for this switch.
                    ValidateIsBoolean(newValue);
                    SetRegistryKeyValue(newValue, "MHL");
                    break;
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }
    }
}
