using System;
using System.ComponentModel;
using System.Reflection;
using BrateNix.Interfaces;
using log4net;
using Microsoft.Win32;

namespace BrateNix.Setting
{
    /// <summary>
    /// Base for every setting. The setting is named after its class; a single value is stored in
    /// HKEY_CURRENT_USER\Software\Hedge\&lt;SettingName&gt; under the value name SettingName. Every
    /// Get, Set and Delete throws NotSupportedException unless the setting overrides it.
    /// </summary>
    public abstract class SpecificSettingBase : ISpecificSetting
    {
        protected static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set by SetReleaseType; Alpha (the default) until then.
        /// </summary>
        protected Resources.Types.ReleaseTypeEnum m_ReleaseType;

        public event PropertyChangedEventHandler PropertyChanged;

        public string SettingName
        {
            get { return GetType().Name; }
        }

        public virtual T GetValue<T>()
        {
            throw new NotSupportedException(string.Format("Setting {0} has no single value", SettingName));
        }

        public virtual T GetValue<T>(string settingDetail)
        {
            throw new NotSupportedException(string.Format("Setting {0} has no detail {1}", SettingName, settingDetail));
        }

        public virtual void SetValue<T>(T newValue)
        {
            throw new NotSupportedException(string.Format("Setting {0} has no single value", SettingName));
        }

        public virtual void SetValue<T>(T newValue, string settingDetail)
        {
            throw new NotSupportedException(string.Format("Setting {0} has no detail {1}", SettingName, settingDetail));
        }

        public virtual void DeleteValue()
        {
            throw new NotSupportedException(string.Format("Setting {0} has no single value", SettingName));
        }

        public virtual void DeleteValue(string settingDetail)
        {
            throw new NotSupportedException(string.Format("Setting {0} has no detail {1}", SettingName, settingDetail));
        }

        /// <summary>
        /// Calls through the interface raise PropertyChanged once the value is written: with the
        /// setting name for a single value, with the detail name for a detail.
        /// </summary>
        void ISpecificSetting.SetValue<T>(T newValue)
        {
            SetValue(newValue);
            NotifyPropertyChanged(SettingName);
        }

        void ISpecificSetting.SetValue<T>(T newValue, string settingDetail)
        {
            SetValue(newValue, settingDetail);
            NotifyPropertyChanged(settingDetail);
        }

        public void SetReleaseType(Resources.Types.ReleaseTypeEnum releaseType)
        {
            m_ReleaseType = releaseType;
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Validation

        protected void ThrowArgumentException(string message)
        {
            throw new ArgumentException(message);
        }

        protected void ValidateIsOfType<T>(Type type)
        {
            if (!typeof(T).Equals(type))
            {
                throw new ArgumentException(string.Format("Setting {0} expects type {1}, not {2}", SettingName, type, typeof(T)));
            }
        }

        protected void ValidateIsBoolean<T>()
        {
            ValidateIsOfType<T>(typeof(bool));
        }

        protected void ValidateIsBoolean<T>(T value)
        {
            ValidateIsOfType<T>(typeof(bool));
        }

        protected void ValidateIsString<T>()
        {
            ValidateIsOfType<T>(typeof(string));
        }

        protected void ValidateIsString<T>(T value)
        {
            ValidateIsOfType<T>(typeof(string));
        }

        protected void ValidateIsEnum<T>(T value)
        {
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException(string.Format("Setting {0} expects an enum, not {1}", SettingName, typeof(T)));
            }
        }

        #endregion Validation
        #region Single value in the registry

        /// <summary>
        /// Reads the single value; the default is returned when the key or value is missing, then
        /// converted to T, so a stored DWord can be read back as bool.
        /// </summary>
        protected T GetRegistryValue<T>(T defaultValue)
        {
            object value = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Hedge\" + SettingName, SettingName, defaultValue) ?? defaultValue;
            return (T) Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// Writes the single value: bool and int as DWord, string as String, byte[] as Binary; any
        /// other type throws NotSupportedException.
        /// </summary>
        protected void SetRegistryKeyValue<T>(T registryValue)
        {
            RegistryValueKind kind;
            if (typeof(T).Equals(typeof(bool)) || typeof(T).Equals(typeof(int)))
            {
                kind = RegistryValueKind.DWord;
            }
            else if (typeof(T).Equals(typeof(string)))
            {
                kind = RegistryValueKind.String;
            }
            else if (typeof(T).Equals(typeof(byte[])))
            {
                kind = RegistryValueKind.Binary;
            }
            else
            {
                throw new NotSupportedException(string.Format("This setting does not support type: {0}", typeof(T)));
            }

            m_Logger.Debug(string.Format("Updating {0} to value {1}", SettingName, registryValue));

            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Hedge\" + SettingName, SettingName, registryValue, kind);
        }

        #endregion Single value in the registry
    }
}
