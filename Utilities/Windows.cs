using Utilities.OperatingSystem;

namespace Utilities
{
    /// <summary>
    /// The Windows releases that features depend on.
    /// </summary>
    public static class Windows
    {
        public const OSVersion Win11_21H2 = OSVersion.Win11_21H2;
    }
}
