using System;
using Resources.Types;

namespace BrateNix.Setting
{
    /// <summary>
    /// How new transfers wait for running ones, stored as the integer value of a QueuingType; a
    /// missing value reads as AutoQueuing.
    /// </summary>
    class Queuing : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            ValidateIsOfType<T>(typeof(QueuingType));

            return (T) Convert.ChangeType((QueuingType) GetRegistryValue((int) QueuingType.AutoQueuing), typeof(T));
        }

        public override void SetValue<T>(T newValue)
        {
            ValidateIsOfType<T>(typeof(QueuingType));

            SetRegistryKeyValue(Convert.ToInt32(newValue));
        }
    }
}
