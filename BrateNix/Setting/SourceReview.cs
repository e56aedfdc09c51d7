using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// The stored source review, as text; a missing value reads as an empty string. Each preset
    /// keeps its own source review elements.
    /// </summary>
    class SourceReview : SpecificSettingBase
    {
        public override T GetValue<T>()
        {
            ValidateIsString<T>();

            return GetRegistryValue((T) Convert.ChangeType(string.Empty, typeof(T)));
        }
    }
}
