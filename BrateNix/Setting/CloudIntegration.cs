using System;
using System.Globalization;

namespace BrateNix.Setting
{
    /// <summary>
    /// S3 buckets: "List" is a string[] of entry names stored joined with '|' (empty when missing);
    /// every other detail is such an entry, a JSON list of buckets (empty when missing);
    /// "Concurrency" (int, 10 when missing) and "PartSize" (long stored as text, 5 MiB when
    /// missing) are the upload's parallel parts and part size.
    /// </summary>
    class CloudIntegration : SpecificSettingKeyBase
    {
        private const int DEFAULT_CONCURRENCY = 10;
        private const long DEFAULT_PART_SIZE = 5 * 1024 * 1024L;

        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "LIST":
                    string list = GetRegistryValueSpecialization(string.Empty, "List") ?? string.Empty;
                    return (T) Convert.ChangeType(list.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries), typeof(T));
                case "CONCURRENCY":
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(DEFAULT_CONCURRENCY, typeof(T)), "Concurrency");
                case "PARTSIZE":
                    string partSize = GetRegistryValueSpecialization(string.Empty, "PartSize");
                    return (T) Convert.ChangeType(string.IsNullOrEmpty(partSize)
                        ? DEFAULT_PART_SIZE
                        : long.Parse(partSize, CultureInfo.InvariantCulture), typeof(T));
                default:
                    // Any other detail is an entry named in List.
                    return GetRegistryValueSpecialization((T) Convert.ChangeType(string.Empty, typeof(T)), settingDetail);
            }
        }

        public override void SetValue<T>(T newValue, string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "LIST":
                    ValidateIsOfType<T>(typeof(string[]));
                    SetRegistryKeyValue(string.Join("|", (string[]) (object) newValue), "List");
                    break;
                case "CONCURRENCY":
                    ValidateIsOfType<T>(typeof(int));
                    SetRegistryKeyValue(newValue, "Concurrency");
                    break;
                case "PARTSIZE":
                    ValidateIsOfType<T>(typeof(long));
                    SetRegistryKeyValue(Convert.ToInt64(newValue).ToString(CultureInfo.InvariantCulture), "PartSize");
                    break;
                default:
                    ValidateIsString(newValue);
                    SetRegistryKeyValue(newValue, settingDetail);
                    break;
            }
        }
    }
}
