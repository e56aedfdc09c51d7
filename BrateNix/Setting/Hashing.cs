/*
 * Holds six named hashing details, matched case-insensitively. The read-hashing, write-hashing and
 * verification flags and the hash type live in instance fields unless m_ReleaseType is Alpha, in
 * which case they are read from and written to the registry, with the flag fields as read defaults
 * and XXHASH as the hash type's default. The two legacy details always use the registry. Because
 * the release type picks the source on each call, values set while Alpha never reach the fields,
 * so after leaving Alpha reads return the field values again.
 */
using System;

namespace BrateNix.Setting
{
    class Hashing : SpecificSettingKeyBase
    {
        /// <summary>
        /// Values used by every non-Alpha release type; the three flags also serve as the fallback
        /// for Alpha reads of an unset registry value.
        /// </summary>
        private bool m_UseReadHashing = true;
        private bool m_UseWriteHashing = true;
        private bool m_UseDestinationVerification = true;
        private Resources.Types.HashTypeEnum m_HashType = Resources.Types.HashTypeEnum.XXHASH;

        public override T GetValue<T>(string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "READHASHING":
                    // Example: on Dist, SetValue(false, "readhashing") sets m_UseReadHashing to
                    // false and this returns false without touching the registry; on Alpha with no
                    // ReadHashing value it returns the field's current value instead.
                    return GetValueForReleaseType<T>(m_UseReadHashing, "ReadHashing");
                case "WRITEHASHING":
                    return GetValueForReleaseType<T>(m_UseWriteHashing, "WriteHashing");
                case "VERIFICATION":
                    return GetValueForReleaseType<T>(m_UseDestinationVerification, "Verification");
                case "HASHTYPE":
                    if (m_ReleaseType == Resources.Types.ReleaseTypeEnum.Alpha)
                    {
                        // The enum is stored as its int value, so the read asks for an int
                        // defaulting to XXHASH's value and casts it back to the enum before
                        // converting to T.
                        return (T) Convert.ChangeType((Resources.Types.HashTypeEnum)
                            GetRegistryValueSpecialization((int) Resources.Types.HashTypeEnum.XXHASH, "HashType"), typeof(T));
                    }
                    
                    return (T)Convert.ChangeType(m_HashType, typeof(T));
                case "LEGACYENABLED":
                    return GetRegistryValueSpecialization<T>((T) Convert.ChangeType(false, typeof(T)), "LegacyEnabled");
                case "LEGACYTYPE":
                    // Stored as an int like the hash type; an unset value reads as SHA512.
                    return (T) Convert.ChangeType((Resources.Types.LegacychecksumType)
                        GetRegistryValueSpecialization<int>((int)Resources.Types.LegacychecksumType.SHA512, "LegacyType"), typeof(T));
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
                case "READHASHING":
                    ValidateIsBoolean(newValue);
                    SetValueForReleaseType(newValue, ref m_UseReadHashing, "ReadHashing");
                    break;
                case "WRITEHASHING":
                    ValidateIsBoolean(newValue);
                    SetValueForReleaseType(newValue, ref m_UseWriteHashing, "WriteHashing");
                    break;
                case "VERIFICATION":
                    ValidateIsBoolean(newValue);
                    SetValueForReleaseType(newValue, ref m_UseDestinationVerification, "Verification");
                    break;
                case "HASHTYPE":
                    ValidateIsEnum(newValue);
                    if (m_ReleaseType == Resources.Types.ReleaseTypeEnum.Alpha)
                    {
                        // Convert.ToInt32 makes the value an int so SetRegistryKeyValue writes a
                        // DWord; passing the enum itself would hit its unsupported-type branch and
                        // throw.
                        SetRegistryKeyValue(Convert.ToInt32(newValue), "HashType");
                    }
                    else
                    {
                        m_HashType = (Resources.Types.HashTypeEnum) Convert.ToInt32(newValue);
                    }
                    break;
                case "LEGACYENABLED":
                    ValidateIsBoolean(newValue);
                   SetRegistryKeyValue(newValue, "LegacyEnabled");
                    break;
                case "LEGACYTYPE":
                    ValidateIsEnum(newValue);
                    SetRegistryKeyValue(Convert.ToInt32(newValue), "LegacyType");
                    break;
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }
    }
}
