using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// The volume names of hidden disks, separated by tabs; a missing value reads as an empty
    /// string, so no disk is hidden.
    /// </summary>
    class HideDisks : SpecificSettingBase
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
