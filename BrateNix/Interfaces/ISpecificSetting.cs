/*
 * Contract for one named setting: typed get, set and delete, on the whole setting or on a named
 * detail, plus release-type selection and change notification.
 */
using System.ComponentModel;

namespace BrateNix.Interfaces
{
    public interface ISpecificSetting : INotifyPropertyChanged
    {
        string SettingName { get; }
        T GetValue<T>();
        T GetValue<T>(string settingDetail);
        void SetValue<T>(T newValue);
        void SetValue<T>(T newValue, string settingDetail);
        void DeleteValue();
        void DeleteValue(string settingDetail);
        void SetReleaseType(Resources.Types.ReleaseTypeEnum releaseType);
    }
}
