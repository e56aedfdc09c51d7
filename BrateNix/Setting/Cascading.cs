using System;
using Resources.Types;

namespace BrateNix.Setting
{
    /// <summary>
    /// Whether destinations are written one after another, stored as the integer value of a
    /// CascadingType; a missing value reads as None.
    /// </summary>
    class Cascading : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            ValidateIsOfType<T>(typeof(CascadingType));

            return (T) Convert.ChangeType((CascadingType) GetRegistryValue((int) CascadingType.None), typeof(T));
        }
    }
}
