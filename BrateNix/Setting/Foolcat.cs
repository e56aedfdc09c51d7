using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// The Foolcat report run after a transfer: the "Enabled" switch (false when missing), the
    /// "InstallLocation", the "Destinations" pattern (empty means every destination), and the
    /// "ReportLocation", "ReportName" and "ReportDescription"; missing texts read as empty strings.
    /// </summary>
    class Foolcat : SpecificSettingKeyBase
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
                case "INSTALLLOCATION":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "InstallLocation");
                case "DESTINATIONS":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "Destinations");
                case "REPORTLOCATION":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "ReportLocation");
                case "REPORTNAME":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "ReportName");
                case "REPORTDESCRIPTION":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "ReportDescription");
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }

            return (T) Convert.ChangeType(string.Empty, typeof(T));
        }
    }
}
