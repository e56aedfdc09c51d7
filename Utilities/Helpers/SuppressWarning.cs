// Part stand-in: Windows Error Reporting's crash dialog does not exist on this machine, so there
// is nothing to suppress.
namespace Utilities.Helpers
{
    public static class SuppressWarning
    {
        public static void SuppressWindowsErrorReportingDialog()
        {
        }
    }
}
