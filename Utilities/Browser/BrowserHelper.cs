using System.Diagnostics;

namespace Utilities.Browser
{
    public static class BrowserHelper
    {
        /// <summary>
        /// Opens the url in the program the system gives for it.
        /// </summary>
        public static void OpenInDefaultBrowser(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
