/*
 * Reads and writes disk I/O tuning values by detail name, with names matched case-insensitively.
 * GetValue passes the matching field to GetValueForReleaseType, and SetValue checks the type of
 * the new value before passing it on to SetValueForReleaseType. On the Alpha channel those helpers
 * use the registry value named after the detail, with the field as the default. On other channels
 * they use the field itself, so the fields hold both the defaults and the current values.
 */
using System;

namespace BrateNix.Setting
{
    /// <summary>
    /// Disk I/O tuning; like Hashing, every value goes through the release-channel helpers, so only
    /// some channels persist changes.
    /// </summary>
    class IOParameters : SpecificSettingKeyBase
    {
        /// <summary>
        /// The four switches start true, so on Alpha a missing registry value reads back as true.
        /// </summary>
        private bool m_UseAsyncIORead = true;
        private bool m_UseAsyncIOWrite = true;
        private bool m_UseReadCache = true;
        private bool m_UseWriteCache = true;
        /// <summary>
        /// Buffer size, thread concurrency and the last two switches start at 0 or false when not
        /// read from the registry.
        /// </summary>
        private int m_BufferSize;
        private bool m_UseAsyncMethods;
        private int m_ThreadConcurrency;
        private bool m_FlushImmediately;

        /// <summary>
        /// For example, "bufferSize" becomes "BUFFERSIZE", which returns m_BufferSize (0 unless
        /// set) off Alpha, or the stored BufferSize value with 0 as the default on Alpha.
        /// </summary>
        public override T GetValue<T>(string settingDetail)
        {
            // This check runs before ToUpper, so a null name gets an ArgumentException rather than
            // a NullReferenceException.
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                case "ASYNCIOREAD":
                    return GetValueForReleaseType<T>(m_UseAsyncIORead, "AsyncIORead");
                case "ASYNCIOWRITE":
                    return GetValueForReleaseType<T>(m_UseAsyncIOWrite, "AsyncIOWrite");
                case "READCACHE":
                    return GetValueForReleaseType<T>(m_UseReadCache, "ReadCache");
                case "WRITECACHE":
                    return GetValueForReleaseType<T>(m_UseWriteCache, "WriteCache");
                case "BUFFERSIZE":
                    // The int field is boxed to object and converted to T, so asking for bool here
                    // gives false for 0 and true for any other size.
                    return GetValueForReleaseType<T>(m_BufferSize, "BufferSize");
                case "ASYNCMETHODS":
                    return GetValueForReleaseType<T>(m_UseAsyncMethods, "AsyncMethods");
                case "THREADCONCURRENCY":
                    return GetValueForReleaseType<T>(m_ThreadConcurrency, "ThreadConcurrency");
                case "FLUSHIMMEDIATELY":
                    return GetValueForReleaseType<T>(m_FlushImmediately, "FlushImmediately");
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }

            // Reached only after the default branch; the empty-string conversion succeeds only
            // when T is string.
            return (T) Convert.ChangeType(string.Empty, typeof(T));
        }

        /// <summary>
        /// The type check always runs before any write, so a mismatched value never reaches the
        /// registry or a field.
        /// </summary>
        public override void SetValue<T>(T newValue, string settingDetail)
        {
            if (string.IsNullOrWhiteSpace(settingDetail))
            {
                throw new ArgumentException("The provided string is empty");
            }

            switch (settingDetail.ToUpper())
            {
                // The four switches are checked with ValidateIsBoolean, while the later details
                // name their required type through ValidateIsOfType.
                case "ASYNCIOREAD":
                    ValidateIsBoolean(newValue);
                    SetValueForReleaseType(newValue, ref m_UseAsyncIORead, "AsyncIORead");
                    break;
                case "ASYNCIOWRITE":
                    ValidateIsBoolean(newValue);
                    SetValueForReleaseType(newValue, ref m_UseAsyncIOWrite, "AsyncIOWrite");
                    break;
                case "READCACHE":
                    ValidateIsBoolean(newValue);
                    SetValueForReleaseType(newValue, ref m_UseReadCache, "ReadCache");
                    break;
                case "WRITECACHE":
                    ValidateIsBoolean(newValue);
                    SetValueForReleaseType(newValue, ref m_UseWriteCache, "WriteCache");
                    break;
                case "BUFFERSIZE":
                    // Int values only; a value passed as long or another numeric type is rejected
                    // by the type check.
                    ValidateIsOfType<T>(typeof(int));
                    // Off Alpha the field is passed by ref, so the new size reaches only this
                    // instance's next GetValue and is not persisted.
                    SetValueForReleaseType(newValue, ref m_BufferSize, "BufferSize");
                    break;
                case "ASYNCMETHODS":
                    ValidateIsOfType<T>(typeof(bool));
                    SetValueForReleaseType(newValue, ref m_UseAsyncMethods, "AsyncMethods");
                    break;
                case "THREADCONCURRENCY":
                    ValidateIsOfType<T>(typeof(int));
                    SetValueForReleaseType(newValue, ref m_ThreadConcurrency, "ThreadConcurrency");
                    break;
                case "FLUSHIMMEDIATELY":
                    ValidateIsOfType<T>(typeof(bool));
                    SetValueForReleaseType(newValue, ref m_FlushImmediately, "FlushImmediately");
                    break;
                default:
                    ThrowArgumentException("Setting Detail: " + settingDetail + " does not exists");
                    break;
            }
        }
    }
}
