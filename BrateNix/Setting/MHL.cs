using System;
using Resources.Types;

namespace BrateNix.Setting
{
    /// <summary>
    /// The MHL written beside the copied files, stored as the integer value of an MHLType; a
    /// missing value reads as NONE.
    /// </summary>
    class MHL : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            ValidateIsOfType<T>(typeof(MHLType));

            return (T) Convert.ChangeType((MHLType) GetRegistryValue((int) MHLType.NONE), typeof(T));
        }

        public override void SetValue<T>(T newValue)
        {
            ValidateIsOfType<T>(typeof(MHLType));

            SetRegistryKeyValue(Convert.ToInt32(newValue));
        }
    }
}
