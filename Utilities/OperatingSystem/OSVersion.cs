using System.ComponentModel;

namespace Utilities.OperatingSystem
{
    /// <summary>
    /// The operating system the program runs on, in release order; UNKNOWN until it is asked.
    /// </summary>
    public enum OSVersion
    {
        UNKNOWN,
        [Description("Other operating system")]
        OTHER,
        [Description("Windows 10")]
        Win10,
        [Description("Windows 11")]
        Win11_21H2
    }
}
