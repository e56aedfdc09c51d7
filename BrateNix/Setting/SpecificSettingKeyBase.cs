using System;
using Microsoft.Win32;

namespace BrateNix.Setting
{
    /// <summary>
    /// Base for settings that store several named values under one key,
    /// HKEY_CURRENT_USER\Software\Hedge\&lt;SettingName&gt;, one value per detail.
    /// </summary>
    public abstract class SpecificSettingKeyBase : SpecificSettingBase
    {
        protected T GetRegistryValueSpecialization<T>(T defaultValue, string specialization)
        {
            // The default is returned when the key or value is missing (GetValue gives null for a
            // missing key), then converted to T, so a stored DWord can be read back as bool.
            return (T) Convert.ChangeType(Registry.GetValue(@"HKEY_CURRENT_USER\Software\Hedge\" + SettingName, specialization, defaultValue) ?? defaultValue, typeof (T));
        }

        protected bool RegistryKeyExists(string specialization)
        {
            // A stored value counts as present only if Registry.GetValue returns non-null.
            return Registry.GetValue(@"HKEY_CURRENT_USER\Software\Hedge\" + SettingName, specialization, null) != null;
        }

        protected void SetRegistryKeyValue<T>(T registryValue, string specialization)
        {
            // Bools and ints are both stored as DWord, so a bool is written as 0 or 1.
            if (typeof(T).Equals(typeof(bool)) || typeof(T).Equals(typeof(int)))
            {
                m_Logger.Debug(string.Format("Updating {0}\\{1} to value {2}",
                    SettingName, specialization, registryValue));

                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Hedge\" + SettingName, specialization, registryValue, RegistryValueKind.DWord);
            }
            else if (typeof(T).Equals(typeof(string)))
            {
                m_Logger.Debug(string.Format("Updating {0}\\{1} to value {2}",
                    SettingName, specialization, registryValue));

                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Hedge\" + SettingName, specialization, registryValue, RegistryValueKind.String);
            }
            else if (typeof(T).Equals(typeof(byte[])))
            {
                m_Logger.Debug(string.Format("Updating {0}\\{1} to value {2}",
                    SettingName, specialization, registryValue));

                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Hedge\" + SettingName, specialization, registryValue, RegistryValueKind.Binary);
            }
            else
            {
                // Any other type, such as long or an enum, throws, which is why callers convert
                // enums with Convert.ToInt32 first.
                throw new NotSupportedException(string.Format("This setting does not support type: {0}", typeof(T)));
            }
        }

        protected virtual void DeleteRegistryKeyValue(string specialization)
        {
            // Deleting a value that does not exist does nothing instead of throwing.
            if (!RegistryKeyExists(specialization))
            {
                return;
            }

            // The key is opened writable, which DeleteValue requires.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Hedge\" + SettingName, true))
            {
                if (key != null)
                {
                    key.DeleteValue(specialization);
                }
            }
        }

        /// <summary>
        /// On the Alpha channel the detail is read from the registry, with the in-memory value as
        /// the default; on every other channel the in-memory value is returned.
        /// </summary>
        protected T GetValueForReleaseType<T>(object memoryValue, string specialization)
        {
            if (m_ReleaseType == Resources.Types.ReleaseTypeEnum.Alpha)
            {
                return GetRegistryValueSpecialization((T) Convert.ChangeType(memoryValue, typeof(T)), specialization);
            }

            return (T) Convert.ChangeType(memoryValue, typeof(T));
        }

        /// <summary>
        /// On the Alpha channel the detail is written to the registry; on every other channel only
        /// the in-memory field changes.
        /// </summary>
        protected void SetValueForReleaseType<T, TField>(T newValue, ref TField memoryValue, string specialization)
        {
            if (m_ReleaseType == Resources.Types.ReleaseTypeEnum.Alpha)
            {
                SetRegistryKeyValue(newValue, specialization);
            }
            else
            {
                memoryValue = (TField) Convert.ChangeType(newValue, typeof(TField));
            }
        }
    }
}
