using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// Whether a source disk is ejected once its transfer has ended; a missing value reads as
    /// false.
    /// </summary>
    class AutoEjectEnabled : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            ValidateIsBoolean<T>();

            return GetRegistryValue((T) Convert.ChangeType(false, typeof(T)));
        }
    }
}
