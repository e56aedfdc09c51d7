/*
 * Read-only release type setting: the value is fixed in m_ReleaseType, can be read as the enum or
 * as its name, and SetValue always throws.
 */
using System;
using Resources.Types;

namespace BrateNix.Setting
{
    class ReleaseType : SpecificSettingBase
    {
        private readonly ReleaseTypeEnum m_ReleaseType = ReleaseTypeEnum.Dist;

        public override T GetValue<T>()
        {
            if (typeof(T).Equals(typeof(ReleaseTypeEnum)))
            {
                return (T) Convert.ChangeType(m_ReleaseType, typeof (T));
            }

            // As a string, Dist yields "Dist"; a value outside Alpha, Beta and Dist throws through
            // ThrowNotSupportedException rather than returning null.
            if (typeof(T).Equals(typeof(string)))
            {
                string releaseType = null;
                switch (m_ReleaseType)
                {
                    case ReleaseTypeEnum.Alpha:
                    case ReleaseTypeEnum.Beta:
                    case ReleaseTypeEnum.Dist:
                        releaseType = m_ReleaseType.ToString();
                        break;
                    default:
                        ThrowNotSupportedException();
                        break;
                }

                return (T) Convert.ChangeType(releaseType, typeof (T));
            }

            // Any other T, such as bool or int, is rejected here.
            throw new NotSupportedException(string.Format("This setting does not support type: {0}", typeof(T)));
        }

        private void ThrowNotSupportedException()
        {
            throw new NotSupportedException(string.Format("This setting does not support ReleaseTypeEnum: {0}", m_ReleaseType));
        }

        public override void SetValue<T>(T newValue)
        {
            // The only way to change this setting is the field's initializer.
            throw new NotImplementedException("This type can only be set hard coded");
        }
    }
}
