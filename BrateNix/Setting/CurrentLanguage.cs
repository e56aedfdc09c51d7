/*
 * String setting: the type check runs before each read and write, and an empty string is the
 * fallback given to GetRegistryValue.
 */
using System;

namespace BrateNix.Setting
{
    class CurrentLanguage : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            ValidateIsString<T>();

            return GetRegistryValue((T) Convert.ChangeType(string.Empty, typeof(T)));
        }

        public override void SetValue<T>(T newValue)
        {
            ValidateIsString(newValue);

            SetRegistryKeyValue(newValue);
        }
    }
}
