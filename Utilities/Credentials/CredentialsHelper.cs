using Microsoft.Win32;

namespace Utilities.Credentials
{
    /// <summary>
    /// Keys stored for an account, one registry key per account under
    /// HKEY_CURRENT_USER\Software\Hedge\Credentials (where Windows has its credential store, this
    /// machine has Mono's file-backed registry).
    /// </summary>
    public static class CredentialsHelper
    {
        private const string CredentialsKey = @"HKEY_CURRENT_USER\Software\Hedge\Credentials\";

        /// <summary>
        /// False when nothing is stored for the account.
        /// </summary>
        public static bool GetCredentials(string id, out string userName, out string secret)
        {
            userName = Registry.GetValue(CredentialsKey + id, "UserName", null) as string;
            secret = Registry.GetValue(CredentialsKey + id, "Secret", null) as string;
            return userName != null && secret != null;
        }
    }
}
