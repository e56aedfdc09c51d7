namespace RalleLor
{
    internal enum Result : int
    {
        /// <summary>
        /// Success and general success share the value 0, so the enum cannot tell them apart and
        /// ToString of a 0 result may print either name.
        /// </summary>
        SUCCESS_RETVAL                  = 0,     // Success return value
        GENERAL_SUCCESS                 = 0,     // Success return value
        /// <summary>
        /// Any negative value is treated as failure by the helper, which only checks for 0.
        /// </summary>
        GENERAL_ERROR                  = -1,     // General error
        INITIATE_ERROR                 = -2,     // Error occured in initlization
        CLOSE_ERROR                    = -3,     // Error occured in prg_lib_close
        PRG_UNSUPPORTED_MEDIA          = -4,     // UNSUPPORTED DEVICE LOADED
        PRG_UNMOUNT_FAILED             = -5,     // OS mount utiltity failed to unmount card
        PRG_ERR_SD_FIRMWARE_BEFORE_0723= -6,     // SD cards with firmware before 7.23 are not supported
        PRG_NON_RALLELOR_MEDIA         = -7,     // Non Authentic card media

        PRG_INSUFFICIENT_PRIVILEGE = -8,     // Insufficient privilege error
        PRG_DRIVER_LOAD_UNLOAD_FAILED  = -9,     // Driver load/unload failed error
        PRG_DRIVER_NOT_FOUND           = -10,    // Driver not found error
        PRG_OP_NOT_IMPLEMENTED         = -11,    // Operation not implemented

        /// <summary>
        /// Codes from -12 to -15 are reasons a sanitize request was refused by the card or
        /// firmware.
        /// </summary>
        PRG_ERR_SANITIZE_SMI_CFX       = -12,    // Sanitize not supported for SMI CFX cards
        PRG_INVALID_CID                = -13,    // Sanitize not supported by card, cid not in cid cache file
        PRG_SANICAP_NOT_SUPPORTED      = -14,    // Sanitize not supported by card, not supported sanicap flag
        PRG_SANITIZE_OP_NOT_IMPLEMENTED= -15,    // Sanitize not supported, firmware does not support sanitize op
    }
}
