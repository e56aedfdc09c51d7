/*
 * Connects a native memory-card library to Windows drive names. Init is meant to succeed before
 * cards are listed or sanitized, and Close shuts the library down. GetSanitizeSupportedDevices
 * fetches the card list and resolves each card to a drive name through WMI disk, partition and
 * logical-disk associations. It stores that mapping in a shared static dictionary and returns each
 * drive's sanitize flag. SanitizeSupportedDevice works only from that stored mapping, so it sees
 * just the cards found by the latest listing.
 */
using System;
using log4net;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Management;
using System.Collections.Generic;

namespace RalleLor
{
    public static class RalleLorHelper
    {
        #region Constructor

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Maps drive names such as "E:" to card records. It is emptied and rebuilt on each
        /// listing, and is also the lock object around that rebuild.
        /// </summary>
        private static Dictionary<string, prg_dev_t> _mappedDevices = new Dictionary<string, prg_dev_t>();

        #endregion

        #region Private

        /// <summary>
        /// Lets this class run only one native device listing at a time.
        /// </summary>
        private static readonly object _getDevicesLock = new object();

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true only when the native init reports zero. The library log goes to
        /// Fernvale\refreshprodll.log under the common application data folder.
        /// </summary>
        public static bool Init()
        {
            // Initialize RalleLor_dll if required
            var initArgs = new prg_init_args_t()
            {
                script_path = string.Empty,    // Ignored param, empty
                driver_path = string.Empty,    // Ignored param, empty
                firmware_path = @".\firmware", // Ignored param, Dummy path (can't be empty)
                log_file_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Fernvale\refreshprodll.log"),
                dll_log_file_path = string.Empty, // Ignored param, empty
                log_level = 20,
            };
            var prg_lib_res = NativeMethods.prg_lib_init(ref initArgs, IntPtr.Zero);
            _logger.Info(string.Format("Init: {0}", prg_lib_res));

            // SUCCESS_RETVAL and GENERAL_SUCCESS both equal 0, so this is a single test for a zero
            // result.
            return prg_lib_res == Result.GENERAL_SUCCESS || prg_lib_res == Result.SUCCESS_RETVAL;
        }

        public static bool Close()
        {
            var prg_lib_res = NativeMethods.prg_lib_close(IntPtr.Zero, IntPtr.Zero);
            _logger.Info(string.Format("Close: {0}", prg_lib_res));

            return prg_lib_res == Result.GENERAL_SUCCESS || prg_lib_res == Result.SUCCESS_RETVAL;
        }

        /// <summary>
        /// Any exception is logged and swallowed. The map is cleared before it is refilled, so a
        /// failure part way leaves the map partly filled, and this method then returns an empty
        /// dictionary.
        /// </summary>
        public static Dictionary<string, bool> GetSanitizeSupportedDevices()
        {
            var sanitizeSupportedDevices = new Dictionary<string, bool>();
            try
            {
                var devices = GetDevices();

                // Holding the lock across the rebuild and the copy stops concurrent callers of
                // this method from interleaving the clear and the adds.
                lock (_mappedDevices)
                {
                    UpdateMappedDevices(devices);
                    foreach (var device in _mappedDevices)
                    {
                        sanitizeSupportedDevices.Add(device.Key, device.Value.sanitize_supported);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Exception occured in UpdateMappedDevices. Message: " + ex.Message);
            }

            return sanitizeSupportedDevices;
        }

        /// <summary>
        /// Returns false without calling the library when the name is not in the latest mapping,
        /// including when no listing has run yet. Matching uses the dictionary's default
        /// case-sensitive string comparison.
        /// </summary>
        public static bool SanitizeSupportedDevice(string driveLetter)
        {
            bool success = false;
            if (_mappedDevices.TryGetValue(driveLetter, out prg_dev_t device))
            {
                success = SanitizeDevice(device);
                _logger.Info(string.Format("SanitizeDevice: {0}", success));
                return success;
            }

            return success;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The library sets dev_list and cnt, and the result code is only logged. cnt elements are
        /// then copied from dev_list, so a count of zero gives an empty array.
        /// </summary>
        private static prg_dev_t[] GetDevices()
        {
            lock (_getDevicesLock)
            {
                uint cnt = 0;
                var listDevicesArgs = new prg_list_devices_args()
                {
                    cid_cache_file_path = ".cid_cache"
                };
                IntPtr dev_list = new IntPtr();
                var prg_devices_res = NativeMethods.prg_list_devices(ref dev_list, ref cnt, ref listDevicesArgs);
                _logger.Debug(string.Format("GetDevices: {0}", prg_devices_res));

                NativeMethods.MarshalUnmananagedArrayToManagedArray(dev_list, cnt, out prg_dev_t[] cards_list);

                return cards_list;
            }
        }

        private static void UpdateMappedDevices(prg_dev_t[] devices)
        {
            _mappedDevices.Clear();
            foreach (var device in devices)
            {
                try
                {
                    var partitionLetter = GetDiskLetter(device);
                    // Add throws on a duplicate drive name, and the rethrow below then aborts the
                    // whole update. A card with no partition or no mounted volume is left out.
                    if (partitionLetter != null)
                        _mappedDevices.Add(partitionLetter, device);
                }
                catch (Exception ex)
                {
                    _logger.Error("Exception occured in UpdateMappedDevices. Message: " + ex.Message);
                    throw;
                }
            }
        }

        private static bool SanitizeDevice(prg_dev_t device)
        {
            var sanitizeArgs = new prg_sanitize_args()
            {
                cid_cache_file_path = ".cid_cache"
            };
            var prg_safeerase_res = NativeMethods.prg_sanitize(ref device, ref sanitizeArgs, IntPtr.Zero);
            _logger.Debug(string.Format("SanitizeDevice: {0}", prg_safeerase_res));

            return prg_safeerase_res == Result.GENERAL_SUCCESS || prg_safeerase_res == Result.SUCCESS_RETVAL;
        }

        /// <summary>
        /// Follows two WMI associations, for example from \\.\PHYSICALDRIVE2 to its first
        /// partition, then to that partition's logical disk "E:". Returns null when either step
        /// finds nothing. Single quotes are backslash-escaped because each ID sits inside a quoted
        /// WQL literal.
        /// </summary>
        private static string GetDiskLetter(prg_dev_t device)
        {
            // From disk name, get the corresponding disk object
            string diskName = device.disk_name?.Replace("'", "\\'");
            // Doubled braces become literal braces in the interpolated WQL text.
            var diskQueryStr = $"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{diskName}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition";

            try
            {
                using (var diskSearcher = new ManagementObjectSearcher(diskQueryStr))
                {
                    // If the disk has no partition, partition is null and the card has no drive name.
                    ManagementObject partition = diskSearcher.Get().OfType<ManagementObject>().FirstOrDefault();
                    if (partition == null)
                        return null;

                    // From device ID, get the corresponding logical disk object
                    string deviceID = partition["DeviceID"].ToString().Replace("'", "\\'");
                    using (var partitionSearcher = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{deviceID}'}} WHERE AssocClass = Win32_LogicalDiskToPartition"))
                    {
                        // Only the first match is used. A partition with no mounted volume gives
                        // null here, which becomes the method's null return.
                        var logicalDisk = partitionSearcher.Get().OfType<ManagementObject>().FirstOrDefault();

                        // Returning the drive name
                        return logicalDisk?["Name"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Exception occured in GetDiskLetter. Message: " + ex.Message);
                // Rethrowing after logging lets the failure reach UpdateMappedDevices, which logs
                // it again and passes it on to GetSanitizeSupportedDevices.
                throw;
            }
        }

        #endregion

    }
}
