using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// The build version text of the last run, such as "23.2.0 (40239) - α"; a missing value reads
    /// as an empty string.
    /// </summary>
    class BuildVersion : SpecificSettingBase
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
