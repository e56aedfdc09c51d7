using System;
using Resources.Types;

namespace BrateNix.Setting
{
    /// <summary>
    /// What a copy does with the source's folders, stored as the integer value of an
    /// IgnoreFoldersType; a missing value reads as Preserve, like the default workflow.
    /// </summary>
    class IgnoreFolders : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            ValidateIsOfType<T>(typeof(IgnoreFoldersType));

            return (T) Convert.ChangeType((IgnoreFoldersType) GetRegistryValue((int) IgnoreFoldersType.Preserve), typeof(T));
        }
    }
}
