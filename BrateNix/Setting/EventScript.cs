/*
 * Keeps a script path for each of three events under detail names matched without regard to case.
 * EventLogsProvider.Report passes its event name straight in as the detail, so these case labels
 * must match the names it reports.
 */
using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// Scripts run on events: "DiskAdded", "DiskRemoved" and "FileCopyCompleted" each hold a script
    /// path; a missing value reads as an empty string, meaning none.
    /// </summary>
    class EventScript : SpecificSettingKeyBase
    {
        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            // An event with no case here, such as DiskIdle, reaches the default branch; Report
            // only asks for events whose script flag is true.
            switch (settingDetail.ToUpper())
            {
                case "DISKADDED":
                    // The fallback is an empty string, which Report treats as no script because it
                    // checks IsNullOrWhiteSpace.
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "DiskAdded");
                case "DISKREMOVED":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "DiskRemoved");
                case "FILECOPYCOMPLETED":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), "FileCopyCompleted");
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }

            return (T) Convert.ChangeType(string.Empty, typeof(T));
        }

        public override void SetValue<T>(T newValue, string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "DISKADDED":
                    // Only the type is checked before the write; the path itself is not looked at
                    // in this method, so a bad path shows up only when Report fails to start it
                    // and logs the error.
                    ValidateIsString(newValue);
                    SetRegistryKeyValue(newValue, "DiskAdded");
                    break;
                case "DISKREMOVED":
                    ValidateIsString(newValue);
                    SetRegistryKeyValue(newValue, "DiskRemoved");
                    break;
                case "FILECOPYCOMPLETED":
                    ValidateIsString(newValue);
                    SetRegistryKeyValue(newValue, "FileCopyCompleted");
                    break;
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }
    }
}
