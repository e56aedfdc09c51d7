using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// A folder where logs are also written; a missing value reads as an empty string, meaning
    /// none.
    /// </summary>
    class ExtraLogLocation : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            ValidateIsString<T>();

            return GetRegistryValue((T) Convert.ChangeType(string.Empty, typeof(T)));
        }
    }
}
