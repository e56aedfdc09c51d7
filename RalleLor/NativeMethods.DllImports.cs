using System;
using System.Runtime.InteropServices;

namespace RalleLor
{
    internal static partial class NativeMethods
    {
        // -----------------------------------------------------------------------------
        // Dll name constants

        private const string DllPath = "refreshprodll.dll";
        // -----------------------------------------------------------------------------
        // Sets initial data of prefrences and starts the deamon threads required to enumerate new cards

        [DllImport(DllPath, SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        public static extern Result prg_lib_init(ref prg_init_args_t InitialData_i, IntPtr InitiateResults_o);

        // -----------------------------------------------------------------------------
        // Closes the library and frees all allocated memory

        [DllImport(DllPath, SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        public static extern Result prg_lib_close(IntPtr CloseArguments_i, IntPtr CloseArguments_o);

        // -----------------------------------------------------------------------------
        // Lists all the devices that host system is aware of; Driver and Library needs
        // to be initialzied before issuing this command. A Disk Light (official) or 
        // Disk Light Lite (for commercial systems) should NOT be running along side with
        // the library to get any results.

        [DllImport(DllPath, SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        public static extern Result prg_list_devices(ref IntPtr dev_list, ref uint cnt, ref prg_list_devices_args ListDevicesArguments_i);

        // -----------------------------------------------------------------------------
        // Sanitizes the device; Driver and Library needs
        // to be initialzied before issuing this command.

        [DllImport(DllPath, SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        public static extern Result prg_sanitize(ref prg_dev_t dev_i, ref prg_sanitize_args SanitizeArguments_i, IntPtr SanitizeResults_o);

        // -----------------------------------------------------------------------------
        // Returns active device or NULL. Driver and Library needs
        // to be initialzied before issuing this command.

        [DllImport(DllPath, SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr prg_get_device(int device_index, ref prg_list_devices_args ListDevicesArguments_i);
    }
}
