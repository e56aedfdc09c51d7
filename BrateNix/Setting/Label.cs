/*
 * Reads the label pattern by its one detail name. This class overrides only GetValue, so writes go
 * through whatever SpecificSettingKeyBase provides.
 */
using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// The label "Pattern"; a missing value reads as an empty string.
    /// </summary>
    class Label : SpecificSettingKeyBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            // ToUpper lets "pattern" or "Pattern" match; blank names were already rejected above.
            switch (settingDetail.ToUpper())
            {
                case "PATTERN":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "Pattern");
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }

            return (T) Convert.ChangeType(string.Empty, typeof(T));
        }
    }
}
