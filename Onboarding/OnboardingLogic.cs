using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using log4net;
using MariGold.HtmlParser;
using Resources.Types;
using Utilities.Browser;
using Utilities.Collection;
using Utilities.Formatting;
using Utilities.Http;

namespace Onboarding
{
    /// <summary>
    /// This class coordinates the Onboarding process for OffShoot. Onboarding are the showing-up popups that let you choose
    /// to start the 30 day trial, insert your license key and buy, ... When your license is invalid or incompatible we don't 
    /// show the top menu of the popup (to prevent things) so the user can't skip this. When there are updates, a news, or 
    /// updates are coming, the top menu is shown and you can skip it.
    /// </summary>
    public class OnboardingLogic
    {
        private static readonly ILog m_Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        // Fragments
        private const string GENERAL_URL = "http";
        private const string INTRODUCTION = "#introduction?mode={0}";
        private const string WHATSNEW = "#whatsnew?mode={0}";
        private const string TRIAL = "#days-left?days={0}&mode={1}";
        private const string TRIAL_QUIT = "#days-left-quit?days={0}&mode={1}";
        private const string TRIAL_END = "#trial-end?mode={0}";
        private const string TRIAL_REQUEST = "#trial-request?mode={0}";
        private const string TRIAL_REQUESTED = "trial-requested";
        private const string TRIAL_EMAIL = "email";
        private const string EXPIRED = "#expired?mode={0}";
        private const string DEACTIVATED = "#deactivated?mode={0}";
        private const string INVALID = "#invalid?mode={0}";
        private const string OUTDATED = "#outdated?mode={0}";
        private const string MIGRATION_ERROR = "#migration-error?mode={0}";
        private const string INCOMPATIBLE = "#incompatible?key={0}&seats={1}&email={2}&dateKey={3}&licenseTypeID={4}&mode={5}&userID={6}&rollbackVersion={7}&rollbackURL={8}";
        private const string UPGRADE = "#upgrade?key={0}&seats={1}&email={2}&dateKey={3}&licenseTypeID={4}&mode={5}&userID={6}&currentVersion={7}&rollbackVersion={8}&rollbackURL={9}&newVersion={10}";
        private const string UPGRADE_TO_PRO = "#upgrade-to-pro";
        private const string WHATSNEW_PRO = "#whatsnew-pro?mode={0}";
        private const string CONVERT_TO_FLOATING = "#convert-to-floating";
        private const string CONVERT_TO_FLOATING_BUSY = "#convert-to-floating-busy";
        private const string CONVERT_TO_FLOATING_SUCCESS = "#convert-to-floating-success";
        private const string CONVERT_TO_FLOATING_FAIL = "#convert-to-floating-fail";

        // Files
        private const string INDEX = "index.html";
        private const string DOCTYPE = "!DOCTYPE html";

        private static OnboardingDialog m_OnboardingDialog = null;
        private static Uri m_BaseUri = new Uri(BrateNix.SettingProvider.Instance.CompleteOnboardingPath);

        private static string m_OnboardingArguments;
        private static string m_Html;
        private static string m_CurrentUrl;
        private static bool m_ActivationInProgress;
        private static string m_UrlDuringActivation;
        private static Func<string, Task<bool>> m_ActivateLicenseMethod;

        private static async void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            var currentSlide = GetSlide((sender as WebBrowser)?.Source?.Fragment?.ToString());
            m_Logger.Debug("WebView navigates to " + e.Uri.ToString());
            if (e.Uri.ToString().StartsWith("offshoot://", StringComparison.InvariantCultureIgnoreCase) || e.Uri.ToString().StartsWith("hedge://", StringComparison.InvariantCultureIgnoreCase))
            {
                e.Cancel = true;

                if (e.Uri.ToString().StartsWith(BrateNix.SettingProvider.GetUrlString("activate")))
                {
                    m_ActivationInProgress = true;
                    m_UrlDuringActivation = m_CurrentUrl;
                    var success = false;
                    if (m_ActivateLicenseMethod != null)
                    {
                        success = await m_ActivateLicenseMethod(string.Empty);
                    }
                    if (success)
                    {
                        m_OnboardingArguments = string.Empty;
                        m_OnboardingDialog.DialogResult = true;
                    }
                    // If this handling fails, we hope that there's a global error handling.
                }
                else if (e.Uri.ToString().StartsWith(BrateNix.SettingProvider.GetUrlString("mainview")) && currentSlide.Equals(GetSlide(WHATSNEW)) && LimeLM.LimeLMProvider.Instance.UpgradableToPro)
                {
                    NavigateToUrlByAppendingAndClickingLink(UPGRADE_TO_PRO, currentSlide);
                }
                else if (e.Uri.ToString().StartsWith(BrateNix.SettingProvider.GetUrlString("upgrade-to-pro")))
                {
                    m_OnboardingDialog.Browser.Navigate("offshoot://mainview");
                    var key = LimeLM.LimeLMProvider.Instance.ProductKey;
                    if (!string.IsNullOrEmpty(key))
                    {
                        BrateNix.SettingProvider.Instance.GetSetting("Onboarding").DeleteValue("OffShootFirstLaunch");
                        Utilities.Browser.BrowserHelper.OpenInDefaultBrowser(BrateNix.SettingProvider.Instance.HEDGE_LICENSE_MANAGER + "/store/hedge/licenses/" + key + "?features=offshoot,floating");
                    }
                }
                else if (e.Uri.ToString().StartsWith(BrateNix.SettingProvider.GetUrlString("dont-upgrade-to-pro")))
                {
                    if (LimeLM.LimeLMProvider.Instance.ConvertibleToFloatingLicense != LimeLM.ConversionToFloatingLicense.yes || !currentSlide.Equals(GetSlide(UPGRADE_TO_PRO)))
                    {
                        BrateNix.SettingProvider.Instance.GetSetting("Onboarding").DeleteValue("OffShootFirstLaunch");
                        m_OnboardingDialog.Browser.Navigate("offshoot://mainview");
                    }
                    else
                    {  
                        NavigateToUrlByAppendingAndClickingLink(CONVERT_TO_FLOATING, currentSlide);
                    }
                }
                else if (e.Uri.ToString().StartsWith(BrateNix.SettingProvider.GetUrlString("convert-to-floating")))
                {
                    NavigateToUrlByAppendingAndClickingLink(CONVERT_TO_FLOATING_BUSY, currentSlide);

                }
                else if (e.Uri.ToString().StartsWith(BrateNix.SettingProvider.GetUrlString("dont-convert-to-floating")))
                {
                    BrateNix.SettingProvider.Instance.GetSetting("Onboarding").DeleteValue("OffShootFirstLaunch");
                    m_OnboardingDialog.Browser.Navigate("offshoot://mainview");
                }
                // else nothing to do except quitting.
                else
                {
                    m_OnboardingArguments = e.Uri.ToString();
                    m_OnboardingDialog.DialogResult = true;
                }
            }
            else if (e.Uri.ToString().StartsWith(GENERAL_URL, StringComparison.InvariantCultureIgnoreCase))
            {
                // Links we want to know shouldn't be highlighted in the app.
                e.Cancel = true;
                Utilities.Browser.BrowserHelper.OpenInDefaultBrowser(e.Uri.ToString());
            }
        }

        private static void NavigateToUrlByAppendingAndClickingLink(string relativeUri, string currentSlide)
        {
            currentSlide = currentSlide.TrimStart(new[] { '#' });
            var script = @"
                var link = document.createElement('a');
                link.href = '" + relativeUri + @"';
                link.className = 'hidden';
                var element = document.getElementById('" + currentSlide + @"');
                element.appendChild(link);
                link.click();";

            try
            {
                m_OnboardingDialog.Browser.InvokeScript("eval", script);
            }
            catch (Exception ex)
            {
                m_Logger.Debug("Exception occured on NavigateToUrlByAppendingAndClickingLink. Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the current slide (id) with extra properties removed. This is needed to switch based on the current url, but with a querystring added.
        /// </summary>
        /// <param name="url">The url to analyze (for example #url-slide?id=whatever)</param>
        /// <returns></returns>
        private static string GetSlide(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                return url.Split(new[] { '?' })[0];
            }
            return string.Empty;
        }

        /// <summary>
        /// Shows the Onboarding dialog to leave a review.
        /// </summary>
        /// <param name="owner">The window where the dialog will relate to</param>
        /// <returns></returns>
        public static string ShowOnboardingOnQuit(Window owner)
        {
            string url = null;
            if (BrateNix.SettingProvider.Instance.LicenseState == LicenseState.TRIAL || BrateNix.SettingProvider.Instance.LicenseState == LicenseState.TRIAL_INACTIVE) url = string.Format(TRIAL_QUIT, BrateNix.SettingProvider.Instance.TrialDaysLeft, (BrateNix.SettingProvider.Instance.LicenseType == LicenseType.Pro ? "pro" : "normal"));
            return NavigateToUrl(url, owner, false);
        }

        /// <summary>
        /// Show the Onboarding to start a trial 
        /// </summary>
        /// <param name="owner">The window where the dialog will relate to</param>
        /// <returns></returns>
        public static string ShowOnboardingTrialRequest(Window owner)
        {
            var arguments = NavigateToUrl(string.Format(TRIAL_REQUEST, (BrateNix.SettingProvider.Instance.LicenseType == LicenseType.Pro ? "pro" : "normal")), null, true);
            // Did the user request a trial?
            if (HttpHelper.GetUrlParameter(arguments, TRIAL_REQUESTED).Equals("true", StringComparison.InvariantCultureIgnoreCase))
            {
                LimeLM.LimeLMProvider.Instance.SetTrialMailRequested(HttpHelper.GetUrlParameter(arguments, TRIAL_EMAIL));
            }
            return arguments;
        }

        /// <summary>
        /// Shows the Onboarding on startup when the app launches. It'll start an onboarding process based on the state of the license. 
        /// </summary>
        /// <param name="license">The current license</param>
        /// <param name="allowedVersion">The latest application version allowed by the license</param>
        /// <param name="arguments">Relevant arguments (like buttons the user has pressed) for the returned slide</param>
        /// <returns></returns>
        public static bool ShowOnboardingOnStartup(LimeLM.LimeLicenseInformation license, LimeLM.AllowedVersion allowedVersion, out string arguments, Func<string, Task<bool>> activateLicenseMethod)
        {
            m_ActivateLicenseMethod = activateLicenseMethod;
            string url = null;
            if (!license.PaidUpdatesState.In(PaidUpdatesState.Valid, PaidUpdatesState.NecessaryUpdateAvailable, PaidUpdatesState.NewProductAvailable))
            {
                switch (license.PaidUpdatesState)
                {
                    case PaidUpdatesState.UpdatesPeriodInvalidatesVersion:
                        url = string.Format(INVALID, license.Pro ? "pro" : "normal");
                        break;
                    case PaidUpdatesState.UpdatesPeriodOutdatedVersionAllowed:
                        url = string.Format(OUTDATED, license.Pro ? "pro" : "normal");
                        break;
                    case PaidUpdatesState.UpdatesPeriodIncompatibleVersion:
                        url = string.Format(INCOMPATIBLE, license.ProductKey, license.Seats, license.Email,
                            license.UpdatesUntil.HasValue ? license.UpdatesUntil.Value.ToString("yyyyMMdd") : string.Empty,
                            license.LicenseTypeId,
                            license.Pro ? "pro" : "normal",
                            -1,
                            allowedVersion.RollbackVersion?.Version.ToFriendlyString() ?? string.Empty,
                            allowedVersion.RollbackVersion?.DownloadUrl ?? string.Empty);                        
                        break;
                    case PaidUpdatesState.RequiresHedgeLicenseMigration:
                        url = string.Format(MIGRATION_ERROR, license.Pro ? "pro" : "normal");
                        break;
                }
            }
            else
            {
                var whatsNewVersion = GetNodeAttribute("whatsnew", "version");
                // Is there a news slide?
                if (string.IsNullOrWhiteSpace(BrateNix.SettingProvider.Instance.GetSetting("Onboarding").GetValue<string>("WhatsNewVersion")))
                {
                    BrateNix.SettingProvider.Instance.GetSetting("Onboarding").SetValue(whatsNewVersion, "WhatsNewVersion");
                    BrateNix.SettingProvider.Instance.GetSetting("Onboarding").DeleteValue("OffShootFirstLaunch");
                    url = string.Format(INTRODUCTION, license.Pro ? "pro" : "normal");
                }
                else if (BrateNix.SettingProvider.Instance.GetSetting("Onboarding").GetValue<string>("WhatsNewVersion") != whatsNewVersion)
                {
                    BrateNix.SettingProvider.Instance.GetSetting("Onboarding").SetValue(whatsNewVersion, "WhatsNewVersion");
                    if (license.Pro || BrateNix.SettingProvider.Instance.LicenseState.In(LicenseState.TRIAL, LicenseState.TRIAL_PRO))
                    {
                        BrateNix.SettingProvider.Instance.GetSetting("Onboarding").DeleteValue("OffShootFirstLaunch");
                        url = string.Format(WHATSNEW_PRO, license.Pro ? "pro" : "normal");
                    }
                    else
                    {
                        url = string.Format(WHATSNEW, license.Pro ? "pro" : "normal");
                    }
                }
                else if (BrateNix.SettingProvider.Instance.LicenseState == LicenseState.TRIAL)
                {
                    url = string.Format(TRIAL, BrateNix.SettingProvider.Instance.TrialDaysLeft, (license.Pro ? "pro" : "normal"));
                }
                else if (BrateNix.SettingProvider.Instance.LicenseState == LicenseState.TRIAL_INACTIVE)
                {
                    url = string.Format(TRIAL_END, (license.Pro ? "pro" : "normal"));
                }
                else if (BrateNix.SettingProvider.Instance.LicenseState == LicenseState.EXPIRED)
                {
                    url = string.Format(EXPIRED, (license.Pro ? "pro" : "normal"));
                }
                else if (BrateNix.SettingProvider.Instance.LicenseState == LicenseState.DEACTIVATED && BrateNix.SettingProvider.Instance.SoftActivationState == SoftActivationState.UserDeactivated)
                {
                    url = string.Format(DEACTIVATED, (license.Pro ? "pro" : "normal"));
                }
            }

            arguments = NavigateToUrl(url, null);
            // Did the user request a trial?
            if (HttpHelper.GetUrlParameter(arguments, TRIAL_REQUESTED).Equals("true", StringComparison.InvariantCultureIgnoreCase))
            {
                LimeLM.LimeLMProvider.Instance.SetTrialMailRequested(HttpHelper.GetUrlParameter(arguments, TRIAL_EMAIL));
            }

            return arguments != BrateNix.SettingProvider.GetUrlString("quit");
        }

        /// <summary>
        /// Shows the Onboarding for the current license. It can be a invalid, outdated, incompatible license, ... 
        /// </summary>
        /// <param name="license">The current license</param>
        /// <param name="allowedVersion">The latest application version allowed by the license</param>
        /// <param name="owner">The window where the dialog will relate to</param>
        /// <returns></returns>
        public static string ShowOnboardingForLicense(LimeLM.LimeLicenseInformation license, LimeLM.AllowedVersion allowedVersion, Window owner, Func<string, Task<bool>> activateLicenseMethod)
        {
            m_ActivateLicenseMethod = activateLicenseMethod;
            string url = null;
            if (license.LicenseState == LicenseState.EXPIRED)
            {
                url = string.Format(EXPIRED, license.Pro ? "pro" : "normal");
            }
            else if (license.LicenseState == LicenseState.DEACTIVATED && license.SoftActivationState != SoftActivationState.Activated)
            {
                url = string.Format(DEACTIVATED, license.Pro ? "pro" : "normal");
            }
            else
            {
                switch (license.PaidUpdatesState)
                {
                    case PaidUpdatesState.UpdatesPeriodInvalidatesVersion:
                        url = string.Format(INVALID, license.Pro ? "pro" : "normal");
                        break;
                    case PaidUpdatesState.UpdatesPeriodOutdatedVersionAllowed:
                        url = string.Format(OUTDATED, license.Pro ? "pro" : "normal");
                        break;
                    case PaidUpdatesState.UpdatesPeriodIncompatibleVersion:
                        url = string.Format(INCOMPATIBLE, license.ProductKey, license.Seats, license.Email,
                            license.UpdatesUntil.HasValue ? license.UpdatesUntil.Value.ToString("yyyyMMdd") : string.Empty,
                            license.LicenseTypeId,
                            license.Pro ? "pro" : "normal",
                            -1,
                            allowedVersion.RollbackVersion?.Version.ToFriendlyString() ?? string.Empty,
                            allowedVersion.RollbackVersion?.DownloadUrl ?? string.Empty);
                        break;
                }
            }

            return NavigateToUrl(url, owner);
        }

        /// <summary>
        /// Shows the Onboarding for updates. 
        /// </summary>
        /// <param name="license">The current license</param>
        /// <param name="allowedVersion">The latest application version allowed by the license</param>
        /// <param name="owner">The window where the dialog will relate to</param>
        /// <returns></returns>
        public static string ShowOnboardingForUpdates(LimeLM.LimeLicenseInformation license, LimeLM.AllowedVersion allowedVersion, Window owner, Func<string, Task<bool>> activateLicenseMethod)
        {
            m_ActivateLicenseMethod = activateLicenseMethod;
            string url = null;
            if (license.LicenseState == LicenseState.UPDATE)
            {
                if (allowedVersion.LatestVersion.PublishDate > license.UpdatesUntil)
                {
                    url = string.Format(UPGRADE, license.ProductKey, license.Seats, license.Email,
                        license.UpdatesUntil.HasValue ? license.UpdatesUntil.Value.ToString("yyyyMMdd") : string.Empty,
                        license.LicenseTypeId, 
                        license.Pro ? "pro" : "normal",
                        -1,
                        BrateNix.SettingProvider.Instance.ApplicationVersion.ToFriendlyString(true),
                        allowedVersion.RollbackVersion.Version.ToFriendlyString(true),
                        allowedVersion.RollbackVersion.DownloadUrl,
                        allowedVersion.LatestVersion.Version.ToFriendlyString()
                    );
                }
            }

            return NavigateToUrl(url, owner);
        }

        /// <summary>
        /// Navigates to the url that will be shown in the Onboarding.
        /// </summary>
        /// <param name="relativeUri">The relative uri (like #whatsnew)</param>
        /// <param name="owner">The window where the dialog will relate to</param>
        /// <param name="activateOwner">If the owner should be restored/activated (after the Onboarding) or not</param>
        /// <returns></returns>
        private static string NavigateToUrl(string relativeUri, Window owner, bool activateOwner = true)
        {
            // We won't accept a new url to show when we're in the middle of activating the license.
            if (!m_ActivationInProgress)
            {
                m_OnboardingArguments = string.Empty;
                if (relativeUri != null)
                {
                    m_OnboardingDialog = new OnboardingDialog();
                    m_OnboardingDialog.Browser.Visibility = Visibility.Hidden;
                    m_OnboardingDialog.Browser.Navigated += Browser_Navigated;
                    m_OnboardingDialog.Browser.Navigating += Browser_Navigating;

                    m_Logger.Debug("Navigating WebView to " + m_BaseUri.ToString() + INDEX + relativeUri);
                    m_OnboardingDialog.Browser.Navigate(m_BaseUri.ToString() + INDEX + relativeUri);
                    m_CurrentUrl = relativeUri;
                    Sentry.SentrySdk.AddBreadcrumb(relativeUri, "Onboarding.NavigateToUrl");

                    owner?.Hide();
                    m_OnboardingDialog.ShowDialog();
                    if (owner != null && activateOwner) owner.Show();

                    // This happens when the user quits the dialog via close
                    if (m_OnboardingDialog.DialogResult == false && !m_ActivationInProgress)
                    {
                        m_OnboardingArguments = BrateNix.SettingProvider.GetUrlString("quit");
                    }

                    m_OnboardingDialog.Browser.Navigated -= Browser_Navigated;
                    m_OnboardingDialog.Browser.Navigating -= Browser_Navigating;
                    m_OnboardingDialog = null;

                    if (m_ActivationInProgress)
                    {
                        m_ActivationInProgress = false;
                        ShowCurrentUrlOrIncompatible(owner, activateOwner);
                    }
                }
                return PreventHacking(relativeUri, m_OnboardingArguments);
            }
            return null;
        }

        /// <summary>
        /// Shows the url that was shown when user had hack attempts or  the activate button is clicked or when the license is invalid, outdated or incompatible with the app version sthat's run.
        /// </summary>
        /// <param name="owner">The window where the dialog will relate to</param>
        /// <param name="activateOwner">If the owner should be restored/activated (after the Onboarding) or not</param>
        private static void ShowCurrentUrlOrIncompatible(Window owner, bool activateOwner)
        {
            // Activation succeeded: we're ready to show and let it inspect the updated status
            if (LimeLM.LimeLMProvider.Instance.LicenseInformation.LicenseState.In(LicenseState.LICENSE_KEY, LicenseState.UPDATE) && LimeLM.LimeLMProvider.Instance.LicenseInformation.PaidUpdatesState.In(PaidUpdatesState.Valid, PaidUpdatesState.NecessaryUpdateAvailable, PaidUpdatesState.NewProductAvailable))
            {
                NavigateToUrl(m_UrlDuringActivation, owner, activateOwner);
            }
            // Something went wrong: show the incompatible version page
            else
            {
                ShowOnboardingForLicense(LimeLM.LimeLMProvider.Instance.LicenseInformation, LimeLM.LimeLMProvider.Instance.AllowedVersion, null, m_ActivateLicenseMethod);
            }
        }

        /// <summary>
        /// Prevents hackers from pressing the top menu to quit the app when the license is invalid/outdated/incompatible
        /// </summary>
        /// <param name="relativeUri"></param>
        /// <param name="arguments"></param>
        /// <returns></returns>
        private static string PreventHacking(string relativeUri, string arguments)
        {
            if (relativeUri != null)
            {
                if (relativeUri.Equals(string.Format(INVALID, (BrateNix.SettingProvider.Instance.LicenseType == LicenseType.Pro ? "pro" : "normal"))) || relativeUri.Equals(string.Format(OUTDATED, (BrateNix.SettingProvider.Instance.LicenseType == LicenseType.Pro ? "pro" : "normal"))) || relativeUri.StartsWith("#incompatible", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (arguments != BrateNix.SettingProvider.GetUrlString("restart"))
                    {
                        arguments = BrateNix.SettingProvider.GetUrlString("quit");
                    }
                }
            }
            return arguments;
        }

        private static async void Browser_Navigated(object sender, NavigationEventArgs e)
        {
            if (m_OnboardingDialog != null)
            {
                m_OnboardingDialog.Browser.Visibility = Visibility.Visible;
            }

            var currentSlide = GetSlide(e.Uri.Fragment);
            if (currentSlide == CONVERT_TO_FLOATING_BUSY)
            {
                var success = await LimeLM.LimeLMProvider.Instance.ConvertToFloating();
                if (success)
                {
                    BrateNix.SettingProvider.Instance.GetSetting("Onboarding").DeleteValue("OffShootFirstLaunch");
                }
                NavigateToUrlByAppendingAndClickingLink(success ? CONVERT_TO_FLOATING_SUCCESS : CONVERT_TO_FLOATING_FAIL, currentSlide);
            }
        }

        /// <summary>
        /// Gets a value from the first Html node with the given id and attribute.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        private static string GetNodeAttribute(string node, string attribute)
        {
            var result = string.Empty;

            try
            {
                if (m_Html == null)
                {
                    m_Html = LongPath.File.ReadAllText(BrateNix.SettingProvider.Instance.CompleteOnboardingPath + INDEX);
                }

                var htmlParser = new HtmlTextParser(m_Html);
                bool processing = true;
                htmlParser.FindFirst(DOCTYPE);
                while (processing && !(htmlParser.Current != null && htmlParser.Current.Attributes.TryGetValue("id", out string id) && id == node))
                {
                    processing = htmlParser.Traverse();
                }

                if (htmlParser.Current != null)
                {
                    htmlParser.Current.Attributes.TryGetValue(attribute, out result);
                }

                if (result == null) result = string.Empty;
            }
            catch (Exception ex)
            {
                m_Logger.Debug("Exception occured on getting Node Attribute. Message: " + ex.Message);
            }

            return result;
        }
    }
}
