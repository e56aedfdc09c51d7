/*
 * Boolean setting: reads and writes are type-checked first, and true is the fallback passed to
 * GetRegistryValue.
 */
using System;

namespace BrateNix.Setting
{
    class LogEnabled : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            ValidateIsBoolean<T>();

            return GetRegistryValue((T) Convert.ChangeType(true, typeof(T)));
        }

        public override void SetValue<T>(T newValue)
        {
            ValidateIsBoolean(newValue);

            SetRegistryKeyValue(newValue);
        }
    }
}
