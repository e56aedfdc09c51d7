/*
 * Progress display option with a single Transfer detail, stored in the registry as the int value
 * of a ProgressIndicationType member.
 */
using System;

namespace BrateNix.Setting
{
    class ProgressIndication : SpecificSettingKeyBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "TRANSFER":
                    // Only a request for ProgressIndicationType reads the registry; for any other
                    // T the switch breaks and the method ends by converting an empty string to T.
                    // An unset value reads as 0, giving the member whose value is 0.
                    if (typeof(T).Equals(typeof(Resources.Types.ProgressIndicationType)))
                    {
                        return (T) Convert.ChangeType((Resources.Types.ProgressIndicationType)
                            GetRegistryValueSpecialization(0, "Transfer"), typeof(T));
                    }
                    break;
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
                case "TRANSFER":
                    ValidateIsOfType<T>(typeof(Resources.Types.ProgressIndicationType));
                    // Convert.ToInt32 turns the enum into an int so it is written as a DWord; a
                    // member with value 2 is stored as 2.
                    SetRegistryKeyValue(Convert.ToInt32(newValue), "Transfer");
                    break;
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }
    }
}
