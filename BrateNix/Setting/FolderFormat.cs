/*
 * Stores two text values of the folder naming under the detail names PATTERN and INCREMENTER,
 * matched without regard to case. Both are read and written as strings, but each has its own
 * fallback.
 */
using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// The folder pattern and the source counter: "Pattern" is empty when missing (the source name
    /// is used then) and "Incrementer" is "001" when missing, like the default workflow.
    /// </summary>
    class FolderFormat : SpecificSettingKeyBase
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
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "Pattern");
                case "INCREMENTER":
                    // The counter is kept as text so its zero padding survives: the fallback "001"
                    // converts to the string "001", whereas a T of int would give 1.
                    return GetRegistryValueSpecialization((T) Convert.ChangeType("001", typeof(T)), "Incrementer");
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }

            // Reached only if ThrowArgumentException returns; the switch's break leaves C# needing
            // a value.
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
                    ValidateIsString(newValue);
                    SetRegistryKeyValue(newValue, "Pattern");
                    break;
                case "INCREMENTER":
                    // The counter is checked as a string, not a number, so its width and leading
                    // zeros are written exactly as given.
                    ValidateIsString(newValue);
                    SetRegistryKeyValue(newValue, "Incrementer");
                    break;
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }
    }
}
