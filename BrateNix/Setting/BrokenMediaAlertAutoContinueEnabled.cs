using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// Whether the broken media alert continues by itself after its timeout; a missing value reads
    /// as false, so the alert waits for the user.
    /// </summary>
    class BrokenMediaAlertAutoContinueEnabled : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            ValidateIsBoolean<T>();

            return GetRegistryValue((T) Convert.ChangeType(false, typeof(T)));
        }
    }
}
