using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// Whether log file names have every run of non-alphanumeric characters replaced by one
    /// underscore; a missing value reads as false.
    /// </summary>
    class ForceUnderscores : SpecificSettingBase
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
