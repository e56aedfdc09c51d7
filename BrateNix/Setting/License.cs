using System;
using Resources.Types;

namespace BrateNix.Setting
{
    /// <summary>
    /// Licence servers and state: "ApiServer", "HedgeStore", "HedgeLicenseManager" and
    /// "LmApiServer" (an alias or a URL), the "Version" text, all empty when missing, and the
    /// "ProgressState" as the integer value of a LicenseProgressState (None when missing).
    /// </summary>
    class License : SpecificSettingKeyBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "APISERVER":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "ApiServer");
                case "HEDGESTORE":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "HedgeStore");
                case "HEDGELICENSEMANAGER":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "HedgeLicenseManager");
                case "LMAPISERVER":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "LmApiServer");
                case "VERSION":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "Version");
                case "PROGRESSSTATE":
                    return (T) Convert.ChangeType((LicenseProgressState)
                        GetRegistryValueSpecialization((int) LicenseProgressState.None, "ProgressState"), typeof(T));
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }

            return (T) Convert.ChangeType(string.Empty, typeof(T));
        }
    }
}
