using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// Whether debug logging is on; a missing value reads as false.
    /// </summary>
    class DebugLoggingEnabled : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            ValidateIsBoolean<T>();

            return GetRegistryValue((T) Convert.ChangeType(false, typeof(T)));
        }
    }
}
