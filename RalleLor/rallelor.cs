using System;
using System.Runtime.InteropServices;

namespace RalleLor
{
    internal enum sd_type
    {
        PHISON = 1,
        SMI
    }

    internal enum interface_type
    {
        USB = 1,
        THUNDERBOLT
    }

    internal enum dev_type
    {
        SDC = 1,
        CFS,
        CFX
    }

    /// <summary>
    /// Field order, types and the fixed 64-char string sizes define the native layout; changing any
    /// of them shifts every later field and the element stride used when reading the device array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct prg_dev_t
    {
        public interface_type interface_type;
        public dev_type media_type;
        public ushort vid;
        public ushort pid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string name;
        public sd_type sd_type;
        public uint location_id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string disk_name;
        public uint disk_size;
        public Int32 device_id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string sd_name;
        /// <summary>
        /// These bools marshal with the default four-byte Win32 BOOL layout, which also affects the
        /// struct size.
        /// </summary>
        public bool sanitize_supported;
        public bool healthcheck_supported;
        public Int32 message;
        public Int32 ffu_available;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string mount_point_name;
        public Int32 fw_version_major;
        public Int32 fw_version_minor;
        public Int32 card_type;
    }

    /// <summary>
    /// The 512-char fixed buffer is sent inline, so longer paths are cut off when marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct prg_sanitize_args
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string cid_cache_file_path;  // In: full path to cache file + filename. Can be NULL.
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct prg_init_args_t
    {
        /// <summary>
        /// Every path is a fixed 512-char inline buffer, so the struct size must match the native
        /// definition for prg_lib_init to read log_level correctly.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string script_path;                          // In: Path to script directory, empty ignored
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string driver_path;                          // In: driver directory, empty ignored
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string firmware_path;                        // In: path to firmware files
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string log_file_path;                        // In: full path to log file + filename. Can be NULL.
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string dll_log_file_path;                    // In: full path to comms log file + filename, empty ignored
        public int log_level;                               // In: log level
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct prg_list_devices_args
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string cid_cache_file_path;                  // In: full path to cache file + filename. Can be NULL.
    }
}
