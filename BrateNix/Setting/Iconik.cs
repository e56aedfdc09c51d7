using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// Iconik integration options; "Enabled" is the switch that lets a preset's Iconik sidecars
    /// reach its workflow, false when missing.
    /// </summary>
    class Iconik : SpecificSettingKeyBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "ENABLED":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(false, typeof(T)), "Enabled");
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }

            return (T) Convert.ChangeType(string.Empty, typeof(T));
        }
    }
}
