/*
 * Boolean setting: the type check runs before each read and write, and false is passed to
 * GetRegistryValue as the fallback.
 */
using System;

namespace BrateNix.Setting
{
    class BetaUpdatesEnabled : SpecificSettingBase
    {   
        public override T GetValue<T>()
        {
            ValidateIsBoolean<T>();

            return GetRegistryValue((T) Convert.ChangeType(false, typeof(T)));
        }

        public override void SetValue<T>(T newValue)
        {
            ValidateIsBoolean(newValue);
            SetRegistryKeyValue(newValue);
        }
    }
}
