/*
 * Keeps the process-wide settings object: a lazily built singleton that owns a fixed list of named
 * setting objects, looks them up by name, and derives service addresses, file paths, variable
 * tokens and version data from them. Instance builds it on first access, writes first-run registry
 * entries for the current user, then hands the release type to four settings before any caller
 * sees the object. Most other members read through GetSetting, so a name that no listed setting
 * carries surfaces as an ArgumentException where it is used. The first read of ApplicationVersion
 * migrates stored values written by the previously recorded build and then records the current
 * one. Bindable license, trial and status values raise PropertyChanged on every assignment.
 */
using BrateNix.Interfaces;
using BrateNix.Setting;
using ExplorerExtension;
using Localization;
using LongPath;
using Microsoft.Win32;
using Resources;
using Resources.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Utilities.FileSystem;
using Utilities.Formatting;
using Utilities.OperatingSystem;
using Utilities.StringExtensions;

namespace BrateNix
{
    /// <summary>
    /// Implements ISetting over the setting list and INotifyPropertyChanged for the bindable status
    /// properties further down.
    /// </summary>
    public class SettingProvider : ISetting, INotifyPropertyChanged
    {
        #region Constructors

        /// <summary>
        /// Private, so Instance is the only way to get an object. The add order matters to
        /// GetSetting: it returns the first entry whose SettingName matches, so if two entries
        /// shared a name, the one added earlier would win.
        /// </summary>
        private SettingProvider()
        {
            m_SpecificSettings.Add(new CurrentLanguage());
            m_SpecificSettings.Add(new LogEnabled());
            m_SpecificSettings.Add(new NotificationEnabled());
            m_SpecificSettings.Add(new BetaUpdatesEnabled());
            m_SpecificSettings.Add(new AutoSource());
            m_SpecificSettings.Add(new AutoEjectEnabled());
            m_SpecificSettings.Add(new ReleaseType());
            m_SpecificSettings.Add(new IOParameters());
            m_SpecificSettings.Add(new Hashing());
            m_SpecificSettings.Add(new AutoDestinationEnabled());
            m_SpecificSettings.Add(new ProgressIndication());
            m_SpecificSettings.Add(new Connect());
            m_SpecificSettings.Add(new Setting.Onboarding());
            m_SpecificSettings.Add(new AlertOptOut());
            m_SpecificSettings.Add(new ExtraLogLocation());
            m_SpecificSettings.Add(new ForceUnderscores());
            m_SpecificSettings.Add(new Checkpoint());
            m_SpecificSettings.Add(new Queuing());
            m_SpecificSettings.Add(new Cascading());
            m_SpecificSettings.Add(new BuildVersion());
            m_SpecificSettings.Add(new FolderFormat());
            m_SpecificSettings.Add(new EventScript());
            m_SpecificSettings.Add(new Recent());
            m_SpecificSettings.Add(new Filter());
            m_SpecificSettings.Add(new Rename());
            m_SpecificSettings.Add(new Setting.License());
            m_SpecificSettings.Add(new AlternativeUpdateLocation());
            m_SpecificSettings.Add(new DebugLoggingEnabled());
            m_SpecificSettings.Add(new Sidecar());
            m_SpecificSettings.Add(new WorkFlowData());
            m_SpecificSettings.Add(new SessionVariable());
            m_SpecificSettings.Add(new IgnoreFolders());
            m_SpecificSettings.Add(new Label());
            m_SpecificSettings.Add(new Setting.MediaEngine());
            m_SpecificSettings.Add(new Date());
            m_SpecificSettings.Add(new Scratch());
            m_SpecificSettings.Add(new Foolcat());
            m_SpecificSettings.Add(new CustomOrganizeElements());
            m_SpecificSettings.Add(new MHL());
            m_SpecificSettings.Add(new Iconik());
            m_SpecificSettings.Add(new BufferSizeRules());
            m_SpecificSettings.Add(new Setting.ExplorerExtension());
            m_SpecificSettings.Add(new HideDisks());
            m_SpecificSettings.Add(new BrokenMediaAlertAutoContinueEnabled());
            m_SpecificSettings.Add(new CloudIntegration());
            m_SpecificSettings.Add(new SourceReview());
        }

        #endregion Constructors
        #region Singleton

        /// <summary>
        /// Stays null until the first read of Instance. It is assigned before any setup call runs.
        /// </summary>
        private static SettingProvider m_SettingProvider;

        public static SettingProvider Instance
        {
            get
            {
                if (m_SettingProvider == null)
                {
                    // The field is assigned before the setup calls that follow. Those calls reach
                    // Instance again (AppReleaseType and CompleteIconPath go through it), and they
                    // get this same object back instead of building a second one.
                    m_SettingProvider = new SettingProvider();
                    // Runs before anything else reads settings, so the registry key for the
                    // current user exists by the time the setting objects are read.
                    m_SettingProvider.InstallCurrentUserRegistrySettings();
                    // These four settings get the release type read from the ReleaseType setting.
                    // Each call goes through GetSetting, so an unknown name here would throw out
                    // of the Instance getter.
                    m_SettingProvider.GetSetting("IOParameters").SetReleaseType(m_SettingProvider.AppReleaseType);
                    m_SettingProvider.GetSetting("Hashing").SetReleaseType(m_SettingProvider.AppReleaseType);
                    m_SettingProvider.GetSetting("Connect").SetReleaseType(m_SettingProvider.AppReleaseType);
                    m_SettingProvider.GetSetting("License").SetReleaseType(m_SettingProvider.AppReleaseType);
                    // The returned values are not kept.
                    m_SettingProvider.GetSetting("ExtraLogLocation").GetValue<string>();
                    m_SettingProvider.GetSetting("ForceUnderscores").GetValue<bool>();
                }
                return m_SettingProvider;
            }
        }

        #endregion Singleton
        #region Constants

        // Connect
        public const string CONNECT_PRODUCTION = "https://connect3.vendor.example/";
        /// <summary>
        /// ConnectWebsite picks among these three by AppReleaseType. Any value other than DEVELOP
        /// or STAGING falls back to CONNECT_PRODUCTION.
        /// </summary>
        public const string CONNECT_STAGING = "https://connect-staging.k8s.vendor.example";
        public const string CONNECT_DEVELOP = "https://connect-develop.k8s.vendor.example";

        // Application
        public const string APPLICATION_NAME = "Hedge";
        /// <summary>
        /// APPLICATION_NAME and EXECUTABLE are the names passed to ExplorerExtensionManager.Install
        /// during the version migration.
        /// </summary>
        public const string APPLICATION_NAME_PRO = "Hedge Pro";
        public const string EXECUTABLE = "OffShoot.exe";
        public const string HEDGE_FOLDERNAME = "Hedge";
        public const string HEDGELOG = "Hedge.log";
        public const string INSTALLERLOG = "HedgeInstaller.log";
        public const string CALLBACKLOG = "HedgeCallback.log";
        /// <summary>
        /// These folder names are relative. Other members join them to HedgeApplicationDataFolder
        /// or ExecutablePath with Path.Combine.
        /// </summary>
        public const string TRANSFER_LOGS_FOLDERNAME = "Transfer Logs";
        public const string WARNING_LOGS_FOLDERNAME = "Warning Logs";
        public const string INTEGRATIONS_LOGS_FOLDERNAME = "Integrations Logs";
        public const string CRASH_REPORTS_FOLDERNAME = "Crash Reports";
        public const string PRESETS_FOLDERNAME = "Presets";
        /// <summary>
        /// Relative to the executable folder. The Complete…Path and HedgeXsdFolder properties join
        /// these to ExecutablePath.
        /// </summary>
        public const string ACKNOWLEDGMENTS = "content\\Acknowledgments.pdf";
        public const string XSD_FOLDERNAME = "content\\xsd";
        public const string LOGO = "content\\HedgeLogo.png";
        public const string ICON = "content\\HedgeLogo.ico";
        /// <summary>
        /// UpdateVersionDependentSettings creates an empty file with this name in the presets
        /// folder when an upgraded install already had patterns or filters set.
        /// </summary>
        public const string CREATE_FIRST_PRESET = "CreateFirstPreset.hedge";
        public const string MY_FIRST_PRESET = "My First Preset";
        /// <summary>
        /// Matches the file extension that InstallCurrentUserRegistrySettings registers, which is a
        /// dot followed by the lowercased hive name.
        /// </summary>
        public const string PRESET_EXT = ".hedge";

        // UI
        public const string SEPARATOR = "TSF-Separator";

        // Settings
        public const string FOOLCAT_PREFS = "foolcat://preferences";
        /// <summary>
        /// A composite format string. The placeholders take source, destination, name and
        /// description in that order, and string.Format inserts them as given, with no escaping
        /// here.
        /// </summary>
        public const string FOOLCAT_REPORT = "foolcat://create?source={0}&destination={1}&name={2}&description={3}";
        public const string FOOLCAT_REPORTS_FOLDER = "Reports";

        // Onboarding
        public const string ONBOARDING_RELEASE = "content/Onboarding/";

        // UriProtocol
        public const string URL_PROTOCOL = "offshoot://";
        /// <summary>
        /// GetUrlString builds its URLs with this scheme, not URL_PROTOCOL. It also matches the
        /// scheme InstallCurrentUserRegistrySettings registers on first run. URL_PROTOCOL is the
        /// one passed to the explorer extension install.
        /// </summary>
        public const string LEGACY_URL_PROTOCOL = "hedge://";

        // Onboarding
        public const string ONBOARDING_DEBUG = "Onboarding/html/HFW/";

        // UrlArguments
        public const string ACTIVATE = "activate";
        /// <summary>
        /// Argument words appended to a scheme, for example by GetUrlString.
        /// </summary>
        public const string QUIT = "quit";
        public const string RESTART = "restart";
        public const string MAINVIEW = "mainview";
        public const string NOT_UPGRADE_TO_PRO = "dont-upgrade-to-pro";
        public const string UPGRADE_TO_PRO = "upgrade-to-pro";
        public const string CONVERT_TO_FLOATING = "convert-to-floating";
        public const string NOT_CONVERT_TO_FLOATING = "dont-convert-to-floating";

        #endregion Constants
        #region events

        /// <summary>
        /// Raised by NotifyPropertyChanged from each bindable setter below.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
        #region Properties

        /// <summary>
        /// Filled once by the constructor and never changed afterwards. BrateNix exposes this same
        /// list read-only, and GetSetting searches it.
        /// </summary>
        List<ISpecificSetting> m_SpecificSettings = new List<ISpecificSetting>();

        /// <summary>
        /// Constant true. No setting or license value is consulted.
        /// </summary>
        public bool Feature_ExplorerExtension { get { return true; } } //Hedge Pro
        public bool Feature_FloatingLicenses { get { return true; } } //Hedge Pro

        /// <summary>
        /// Caches for HEDGE_SERVER and HEDGE_STORE. An empty string means "not read yet".
        /// </summary>
        private string m_HedgeServer = string.Empty;
        private string m_HedgeStore = string.Empty;
        private string m_HedgeLicenseManager = string.Empty;

        /// <summary>
        /// Public mutable fields with a default of true. Nothing in this class reads them.
        /// </summary>
        public bool WriteFiles = true;
        public bool WriteFileAttributes = true;

        public string AppName
        {
            get { return "OffShoot"; }
        }

        public string AppNamePro
        {
            get { return "OffShoot Pro"; }
        }

        /// <summary>
        /// Reads the ApiServer value of the License setting and caches it. The cache only holds
        /// once the value is non-empty: an empty or null result is read again on every access.
        /// </summary>
        public string HEDGE_SERVER
        {
            get
            {
                if (string.IsNullOrEmpty(m_HedgeServer))
                {
                    m_HedgeServer = Instance.GetSetting("License").GetValue<string>("ApiServer");
                }
                return m_HedgeServer;
            }
        }
        public string API_VERSION
        {
            get
            {
                return "1.0";
            }
        }
        /// <summary>
        /// Joins the server, "/api/" and API_VERSION, so a server value S gives S/api/1.0. The
        /// trials, licenses and migrations addresses below add their own paths on top of this.
        /// </summary>
        public string API_HOME
        {
            get
            {
                return Instance.HEDGE_SERVER + "/api/" + Instance.API_VERSION;
            }
        }
        public string API_TRIALS
        {
            get
            {
                return Instance.API_HOME + "/trials/hedge";
            }
        }
        public string API_LICENSES
        {
            get
            {
                return Instance.API_HOME + "/licenses/hedge";
            }
        }
        public string API_MIGRATIONS
        {
            get
            {
                return Instance.API_HOME + "/migrations/hedge";
            }
        }

        /// <summary>
        /// BUY_LICENSE and BUY_UPDATES both return the licenses API address.
        /// </summary>
        public string BUY_LICENSE
        {
            get
            {
                return Instance.API_LICENSES;
            }
        }

        public string BUY_UPDATES
        {
            get
            {
                return Instance.API_LICENSES;
            }
        }

        /// <summary>
        /// Built on LICENSE_MANAGER_API_HOME, so they follow whatever that property chooses.
        /// </summary>
        public string API_LICENSE_MANAGER_LICENSES
        {
            get
            {
                return Instance.LICENSE_MANAGER_API_HOME + "/products/hedge/licenses";
            }
        }

        public string API_LICENSE_MANAGER_TOKENS
        {
            get
            {
                return Instance.LICENSE_MANAGER_API_HOME + "/tokens";
            }
        }

        /// <summary>
        /// Caches like HEDGE_SERVER. A null or empty value is read again each time.
        /// </summary>
        public string HEDGE_STORE
        {
            get
            {
                if (string.IsNullOrEmpty(m_HedgeStore))
                {
                    m_HedgeStore = Instance.GetSetting("License").GetValue<string>("HedgeStore");
                }
                return m_HedgeStore;
            }
        }
        /// <summary>
        /// Turns a null store value into an empty string. An empty one passes through unchanged.
        /// </summary>
        public string STORE_HOME
        {
            get
            {
                return Instance.HEDGE_STORE ?? "";
            }
        }

        // LicenseManager.Desktop
        public string HEDGE_LICENSE_MANAGER
        {
            get
            {
                // Returned when the HedgeLicenseManager value is null or empty.
                var defaultUrl = "https://account.vendor.example";

                var value = Instance.GetSetting("License").GetValue<string>("HedgeLicenseManager");
                if (!string.IsNullOrEmpty(value))
                {
                    // The value is upper-cased, so it matches the three aliases ALPHA, BETA and
                    // RELEASE case-insensitively. Any other non-empty value is treated as a
                    // literal address and returned unchanged. For example, "beta" gives the
                    // staging host.
                    switch (value.ToUpper())
                    {
                        case ("ALPHA"):
                            return "https://account-develop.k8s.vendor.example";
                        case ("BETA"):
                            return "https://account-staging.k8s.vendor.example";
                        case ("RELEASE"):
                            return "https://account.vendor.example";
                        default:
                            return value;
                    }
                }

                return defaultUrl;
            }
        }

        // LicenseManager.Web API
        public string LICENSE_MANAGER_API_HOME
        {
            get
            {
                // Returned when the LmApiServer value is null or empty.
                var defaultUrl = "https://account.vendor.example/api/" + Instance.API_VERSION;

                var value = Instance.GetSetting("License").GetValue<string>("LmApiServer");
                if (!string.IsNullOrEmpty(value))
                {
                    // The alias results end in "/api/" plus API_VERSION. A custom value is
                    // returned exactly as stored, with nothing appended, so it must already hold
                    // the full API base.
                    switch (value.ToUpper())
                    {
                        case ("ALPHA"):
                            return "https://account-develop.k8s.vendor.example/api/" + Instance.API_VERSION;
                        case ("BETA"):
                            return "https://account-staging.k8s.vendor.example/api/" + Instance.API_VERSION;
                        case ("RELEASE"):
                            return "https://account.vendor.example/api/" + Instance.API_VERSION;
                        default:
                            return value;
                    }
                }

                return defaultUrl;
            }
        }

        /// <summary>
        /// Follows HEDGE_LICENSE_MANAGER, including its aliases and its default.
        /// </summary>
        public string LICENSE_MANAGER_LOGIN { get { return Instance.HEDGE_LICENSE_MANAGER + "/login"; } }

        // Variables
        public string VAR_SOURCENAME { get { return "{Source Name}"; } }
        /// <summary>
        /// Braced tokens. DefaultVariables lists most of them.
        /// </summary>
        public string VAR_SOURCECOUNTER { get { return "{Counter}"; } }

        public string VAR_FILENAME { get { return "{Filename}"; } }

        public string VAR_FILE_NAME { get { return "{File Name}"; } }
        public string VAR_FILECOUNTER { get { return "{File Counter}"; } }

        public string VAR_YEAR2 { get { return "{YY}"; } }
        public string VAR_YEAR4 { get { return "{YYYY}"; } }
        public string VAR_MONTH { get { return "{MM}"; } }
        public string VAR_DAY { get { return "{DD}"; } }
        public string VAR_HOUR { get { return "{HH}"; } }
        public string VAR_MINUTE { get { return "{mm}"; } }
        public string VAR_SECOND { get { return "{ss}"; } }

        public string VAR_FILE_YEAR2 { get { return "{File YY}"; } }
        public string VAR_FILE_YEAR4 { get { return "{File YYYY}"; } }
        public string VAR_FILE_MONTH { get { return "{File MM}"; } }
        public string VAR_FILE_DAY { get { return "{File DD}"; } }
        public string VAR_FILE_HOUR { get { return "{File HH}"; } }
        public string VAR_FILE_MINUTE { get { return "{File mm}"; } }
        public string VAR_FILE_SECOND { get { return "{File ss}"; } }
        public string VAR_FILE_EXTENSION { get { return "{File Extension}"; } }

        /// <summary>
        /// A single backslash, not a braced token. It is also left out of DefaultVariables.
        /// </summary>
        public string VAR_FOLDER { get { return "\\"; } }

        public string VAR_LABEL { get { return "{Label}"; } }

        public string VAR_DATE { get { return "{Date}"; } }

        // DEPRECATED variables
        public string DEPRECATED_SOURCENAME { get { return "${SOURCENAME}"; } }
        public string DEPRECATED_SOURCECOUNTER1 { get { return "${INC}"; } }

        public string DEPRECATED_YEAR1 { get { return "%Y"; } }
        public string DEPRECATED_MONTH1 { get { return "%M"; } }
        public string DEPRECATED_DAY1 { get { return "%D"; } }
        public string DEPRECATED_HOUR1 { get { return "%h"; } }
        public string DEPRECATED_MINUTE1 { get { return "%m"; } }
        public string DEPRECATED_SECOND1 { get { return "%s"; } }

        public string DEPRECATED_YEAR2 { get { return "{Transfer YY}"; } }
        public string DEPRECATED_YEAR4 { get { return "{Transfer YYYY}"; } }
        public string DEPRECATED_MONTH2 { get { return "{Transfer MM}"; } }
        public string DEPRECATED_DAY2 { get { return "{Transfer DD}"; } }
        public string DEPRECATED_HOUR2 { get { return "{Transfer HH}"; } }
        public string DEPRECATED_MINUTE2 { get { return "{Transfer mm}"; } }
        public string DEPRECATED_SECOND2 { get { return "{Transfer ss}"; } }

        public string DEPRECATED_SOURCECOUNTER2 { get { return "{Source Counter}"; } }

        /// <summary>
        /// Holds 21 tokens: the source name and counter, the current date and time parts, the file
        /// tokens, and {Date}. VAR_FOLDER, VAR_LABEL and the deprecated tokens are excluded. A new
        /// array is built on each call, so changing one result does not affect later callers.
        /// </summary>
        public string[] DefaultVariables { get { return new string[] { VAR_SOURCENAME, VAR_SOURCECOUNTER, VAR_YEAR4, VAR_YEAR2, VAR_MONTH, VAR_DAY, VAR_HOUR, VAR_MINUTE, VAR_SECOND,
                                                                       VAR_FILENAME, VAR_FILE_NAME, VAR_FILECOUNTER, VAR_FILE_EXTENSION, VAR_FILE_YEAR4, VAR_FILE_YEAR2, VAR_FILE_MONTH, VAR_FILE_DAY, VAR_FILE_HOUR, VAR_FILE_MINUTE, VAR_FILE_SECOND,
                                                                       VAR_DATE }; }
        }


        HedgeMode m_HedgeMode;
        /// <summary>
        /// This setter and the ones below store the value and then raise PropertyChanged, even when
        /// the new value equals the old one.
        /// </summary>
        public HedgeMode HedgeMode
        {
            get { return m_HedgeMode; }
            set
            {
                m_HedgeMode = value;
                NotifyPropertyChanged();
            }
        }

        LicenseType m_LicenseType;
        public LicenseType LicenseType
        {
            get { return m_LicenseType; }
            set
            {
                m_LicenseType = value;
                NotifyPropertyChanged();
            }
        }

        Resources.Types.LicenseState m_LicenseState;
        public Resources.Types.LicenseState LicenseState
        {
            get { return m_LicenseState; }
            set
            {
                m_LicenseState = value;
                NotifyPropertyChanged();
            }
        }

        Resources.Types.SoftActivationState m_SoftActivationState;
        public Resources.Types.SoftActivationState SoftActivationState
        {
            get { return m_SoftActivationState; }
            set
            {
                m_SoftActivationState = value;
                NotifyPropertyChanged();
            }
        }

        int m_TrialDaysLeft;
        public int TrialDaysLeft
        {
            get { return m_TrialDaysLeft; }
            set
            {
                m_TrialDaysLeft = value;
                NotifyPropertyChanged();
            }
        }

        int m_AvailableUpdatesCount;
        public int AvailableUpdatesCount
        {
            get { return m_AvailableUpdatesCount; }
            set
            {
                m_AvailableUpdatesCount = value;
                NotifyPropertyChanged();
            }
        }

        bool m_Online;
        public bool Online
        {
            get { return m_Online; }
            set
            {
                m_Online = value;
                NotifyPropertyChanged();
            }
        }

        bool m_DiskStateVisible;
        public bool DiskStateVisible
        {
            get { return m_DiskStateVisible; }
            set
            {
                m_DiskStateVisible = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// A plain auto-property. It raises no change notification.
        /// </summary>
        public bool StartedWithAutostartArguments { get; set; }

        /// <summary>
        /// Returns the internal list typed as IReadOnlyList, so callers can enumerate the settings
        /// but get no Add through this type.
        /// </summary>
        public IReadOnlyList<ISpecificSetting> BrateNix
        {
            get { return m_SpecificSettings; }
        }

        /// <summary>
        /// True only when the release type is DEVELOP.
        /// </summary>
        public bool CheckForTestUpdates
        {
            get
            {
                return (AppReleaseType == ReleaseTypeEnum.DEVELOP);
            }
        }

        /// <summary>
        /// Read from the ReleaseType setting on every access, with no cache.
        /// </summary>
        public ReleaseTypeEnum AppReleaseType
        {
            get
            {
                return Instance.GetSetting("ReleaseType").GetValue<ReleaseTypeEnum>();
            }
        }

        /// <summary>
        /// Builds the same path as HedgeApplicationDataFolder: the roaming application data folder
        /// plus HEDGE_FOLDERNAME.
        /// </summary>
        public string AppDataPath { get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), HEDGE_FOLDERNAME); } }
        /// <summary>
        /// The folder that holds the running executable. The content paths below are resolved
        /// against it.
        /// </summary>
        public string ExecutablePath { get { return Path.GetDirectoryName(ApplicationInfo.ApplicationLocation); } }

        public string CompleteInstallerLogPath { get { return Path.Combine(Instance.AppDataPath, INSTALLERLOG); } }

        public string CompleteAcknowledgementsPath { get { return Path.Combine(Instance.ExecutablePath, ACKNOWLEDGMENTS); } }

        public string CompleteLogoPath { get { return Path.Combine(Instance.ExecutablePath, LOGO); } }

        public string CompleteIconPath { get { return Path.Combine(Instance.ExecutablePath, ICON); } }

        public string HedgeXsdFolder { get { return Path.Combine(Instance.ExecutablePath, XSD_FOLDERNAME); } }

        // Hedge Application data folder
        public string HedgeApplicationDataFolder { get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), HEDGE_FOLDERNAME); } }

        public string CompleteOnboardingPath { get { return Path.Combine(Instance.ExecutablePath, ONBOARDING_RELEASE); } }

        public string ConnectWebsite
        {
            get
            {
                // Unrecognised release types fall through to the production address, the same as
                // PRODUCTION.
                switch (AppReleaseType)
                {
                    case ReleaseTypeEnum.DEVELOP:
                        return CONNECT_DEVELOP;
                    case ReleaseTypeEnum.STAGING:
                        return CONNECT_STAGING;
                    case ReleaseTypeEnum.PRODUCTION:
                    default:
                        return CONNECT_PRODUCTION;
                }
            }
        }

        /// <summary>
        /// Stays null until the first read, which also runs the migrations and rewrites
        /// BuildVersion.
        /// </summary>
        Version m_ApplicationVersion;
        public Version ApplicationVersion
        {
            get
            {
                // The field is assigned before the migrations run, so the migrations and the
                // BuildVersion write happen at most once per process.
                if (m_ApplicationVersion == null)
                {
                    m_ApplicationVersion = ApplicationInfo.ApplicationVersion;

                    // Must run before the BuildVersion write below. It parses the BuildVersion
                    // stored by the previous build to decide which migrations apply, and
                    // overwriting the value first would make every upgrade look like a
                    // same-version start.
                    UpdateVersionDependentSettings();

                    // 23.2.0 (40239) - α
                    GetSetting("BuildVersion").SetValue(string.Format("{0} ({1}){2}", m_ApplicationVersion.ToFriendlyString(false), m_ApplicationVersion.Revision,
                        (AppReleaseType == ReleaseTypeEnum.DEVELOP) ? " - α" :
                        (AppReleaseType == ReleaseTypeEnum.STAGING) ? " - β" : string.Empty));
                }
                return m_ApplicationVersion;
            }
        }

        OSVersion m_OSVersion;
        public OSVersion OSVersion
        {
            get
            {
                // Queries the operating system only while the cached value still equals
                // OSVersion.UNKNOWN.
                if (m_OSVersion == OSVersion.UNKNOWN)
                {
                    m_OSVersion = OSVersionInfo.GetOSVersion();
                }
                return m_OSVersion;
            }
        }

        int m_OSVersionBuild = -1;
        public int OSVersionBuild
        {
            get
            {
                // Uses -1 to mean "not read yet", so the build number is fetched once and then
                // reused.
                if (m_OSVersionBuild == -1)
                {
                    m_OSVersionBuild = OSVersionInfo.GetOSVersionBuild();
                }
                return m_OSVersionBuild;
            }
        }

        List<string> m_RecentSources;
        public List<string> RecentSources
        {
            get
            {
                if (m_RecentSources == null)
                {
                    // Loaded once from the Sources value, which is a '|'-separated string. Empty
                    // segments are dropped, so "a||b|" gives [a, b]. ClearRecentSources resets the
                    // cache.
                    m_RecentSources = GetSetting("Recent").GetValue<string>("Sources").Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                return m_RecentSources;
            }
        }

        List<string> m_RecentDestinations;
        public List<string> RecentDestinations
        {
            get
            {
                if (m_RecentDestinations == null)
                {
                    // Same scheme as RecentSources, but built from the Destinations value.
                    m_RecentDestinations = GetSetting("Recent").GetValue<string>("Destinations").Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                return m_RecentDestinations;
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Builds a fresh snapshot on each call, keyed by display labels. Each entry is read live
        /// through GetSetting, so a name that no setting matches throws before the dictionary is
        /// returned. Enum values are stored boxed, except Progress Indication, which is converted
        /// to a string.
        /// </summary>
        public static Dictionary<string, object> GetCurrentSettings()
        {
            return new Dictionary<string, object>
            {
                { "Build Version", Instance.GetSetting("BuildVersion").GetValue<string>() },
                { "Release Type", Instance.GetSetting("ReleaseType").GetValue<string>() },
                { "Current Language", Instance.GetSetting("CurrentLanguage").GetValue<string>() },
                { "Log Enabled", Instance.GetSetting("LogEnabled").GetValue<bool>() },
                { "Notification Enabled", Instance.GetSetting("NotificationEnabled").GetValue<bool>() },
                { "BetaUpdates Enabled", Instance.GetSetting("BetaUpdatesEnabled").GetValue<bool>() },
                { "AutoSource Enabled", Instance.GetSetting("AutoSource").GetValue<bool>("Enabled") },
                { "AutoSource SearchPattern", Instance.GetSetting("AutoSource").GetValue<string>("SearchPattern") },
                { "AutoDestination Enabled", Instance.GetSetting("AutoDestinationEnabled").GetValue<bool>() },
                { "Progress Indication", Instance.GetSetting("ProgressIndication").GetValue<ProgressIndicationType>("Transfer").ToString() },
                { "Connect Enabled", Instance.GetSetting("Connect").GetValue<bool>("Enabled") },
                { "Warning OptOut HFS", Instance.GetSetting("AlertOptOut").GetValue<bool>("HFS") },
                { "Extra Log Location", Instance.GetSetting("ExtraLogLocation").GetValue<string>() },
                { "Force Underscores", Instance.GetSetting("ForceUnderscores").GetValue<bool>() },
                { "Checkpoint Enabled", Instance.GetSetting("Checkpoint").GetValue<bool>("Enabled") },
                { "Checkpoint Mode", Instance.GetSetting("Checkpoint").GetValue<CheckpointMode>("Mode") },
                { "Checkpoint Auto Enabled", Instance.GetSetting("Checkpoint").GetValue<bool>("AutoEnabled") },
                { "Checkpoint Searchpattern", Instance.GetSetting("Checkpoint").GetValue<string>("AutoEnabledSearchPattern") },
                { "Queuing", Instance.GetSetting("Queuing").GetValue<QueuingType>() },
                { "Cascading", Instance.GetSetting("Cascading").GetValue<CascadingType>() },
                { "Filter", Instance.GetSetting("Filter").GetValue<string>("Rules") },
                { "Rename Pattern", Instance.GetSetting("Rename").GetValue<string>("Pattern") },
                { "FolderFormat Pattern", Instance.GetSetting("FolderFormat").GetValue<string>("Pattern") },
                { "FolderFormat Incrementer", Instance.GetSetting("FolderFormat").GetValue<string>("Incrementer") },
                { "Source Review", Instance.GetSetting("SourceReview").GetValue<string>() },

                { "EventScript DiskAdded", Instance.GetSetting("EventScript").GetValue<string>("DiskAdded") },
                { "EventScript DiskRemoved", Instance.GetSetting("EventScript").GetValue<string>("DiskRemoved") },
                { "EventScript FileCopyCompleted", Instance.GetSetting("EventScript").GetValue<string>("FileCopyCompleted") },

                { "Recent Sources", Instance.GetSetting("Recent").GetValue<string>("Sources") },
                { "Recent Destinations", Instance.GetSetting("Recent").GetValue<string>("Destinations") },

                { "License Progress State", Instance.GetSetting("License").GetValue<LicenseProgressState>("ProgressState") },
                { "License Version", Instance.GetSetting("License").GetValue<string>("Version") },

                { "Debug Logging Enabled", Instance.GetSetting("DebugLoggingEnabled").GetValue<bool>() },
                { "MHL", Instance.GetSetting("MHL").GetValue<MHLType>() },
                { "MHL Sidecars Enabled", Instance.GetSetting("Sidecar").GetValue<bool>("MHL") }
            };
        }

        /// <summary>
        /// Throws ArgumentException for a null, empty or whitespace name. Otherwise it returns the
        /// first list entry whose SettingName matches under current-culture, case-insensitive
        /// comparison, so "license" and "License" find the same entry. It throws if none matches.
        /// </summary>
        public ISpecificSetting GetSetting(string settingName)
        {
            if (string.IsNullOrWhiteSpace(settingName))
            {
                throw new ArgumentException("The provided setting name is null");
            }

            var relevantSetting = BrateNix.FirstOrDefault(x => x.SettingName.Equals(settingName, StringComparison.CurrentCultureIgnoreCase));
            if (relevantSetting == null)
            {
                throw new ArgumentException("The provided setting name '" + settingName + "' does not exist");
            }

            return relevantSetting;
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name. The null-conditional call skips
        /// raising the event when there are no subscribers.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// For example, passing QUIT gives LEGACY_URL_PROTOCOL followed by "quit/".
        /// </summary>
        public static string GetUrlString(string argument)
        {
            return LEGACY_URL_PROTOCOL + argument + "/";
        }

        /// <summary>
        /// Deletes the stored value and drops the cache, so the next read of RecentSources rebuilds
        /// the list from the setting.
        /// </summary>
        public void ClearRecentSources()
        {
            Instance.GetSetting("Recent").DeleteValue("Sources");
            m_RecentSources = null;
        }

        public void ClearRecentDestinations()
        {
            Instance.GetSetting("Recent").DeleteValue("Destinations");
            m_RecentDestinations = null;
        }

        /// <summary>
        /// Moves the source to the front: the first RecentSources read loads the cache, so
        /// m_RecentSources is non-null afterwards. The list is capped at 10 entries. For example,
        /// [a, b, c] plus b gives [b, a, c], and a new entry on a full list of 10 makes 11, so
        /// index 10 is removed. The result is then written back joined by '|'.
        /// </summary>
        public void AddRecentSource(string source)
        {
            RecentSources.Remove(source);
            m_RecentSources.Insert(0, source);
            if (m_RecentSources.Count > 10)
            {
                m_RecentSources.RemoveRange(10, m_RecentSources.Count - 10);
            }
            Instance.GetSetting("Recent").SetValue(string.Join("|", m_RecentSources.ToArray()), "Sources");
        }

        /// <summary>
        /// Same move-to-front, cap-at-10 and write-back steps as AddRecentSource, applied to
        /// destinations.
        /// </summary>
        public void AddRecentDestination(string destination)
        {
            RecentDestinations.Remove(destination);
            m_RecentDestinations.Insert(0, destination);
            if (m_RecentDestinations.Count > 10)
            {
                m_RecentDestinations.RemoveRange(10, m_RecentDestinations.Count - 10);
            }
            Instance.GetSetting("Recent").SetValue(string.Join("|", m_RecentDestinations.ToArray()), "Destinations");
        }

        /// <summary>
        /// Runs once, from the first ApplicationVersion read. Each block checks the version
        /// recorded by the previous build, so an upgrade from an old build runs every block that
        /// applies, in order.
        /// </summary>
        private void UpdateVersionDependentSettings()
        {
            Version previousVersion;
            try
            {
                string previousBuildVersion = GetSetting("BuildVersion").GetValue<string>();
                // Keeps the text before the first '(' and parses it as a Version. For example,
                // "23.2.0 (40239) - α" gives 23.2.0. A missing '(' or a null value throws, which
                // the catch handles.
                previousVersion = new Version(previousBuildVersion.Substring(0, previousBuildVersion.IndexOf('(')).Trim());
            }
            catch
            {
                // If parsing fails, the previous version is treated as 17.0, which is below every
                // threshold, so all the migrations below run.
                previousVersion = new Version(17, 0);
            }

            // Uses Version comparison. 20.2.1 itself qualifies because of <=, and a two-part 20.2
            // also passes because it sorts below 20.2.0.
            if (previousVersion <= new Version(20, 2, 1))
            {
                try
                {
                    // Removes a cached file under the local application data folder if it exists.
                    // Any failure is ignored.
                    var path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                        "Packages\\Microsoft.Windows.Search_cw5n1h2txyewy\\LocalState\\AppIconCache\\100", "hedge");
                    if (File.Exists(path))
                        File.Delete(path);
                }
                catch { }
            }

            // Each step below sits in its own try, so one failing registry or file step does not
            // stop the others.
            if (previousVersion < new Version(20, 3))
            {
                try
                {
                    string subKey = "Software\\Hedge";
                    // Copies the value named FolderFormatPattern_V19.3 into FolderFormatPattern as
                    // a string and deletes the old name. When the old name is absent, nothing
                    // changes.
                    object value = Registry.GetValue(string.Concat("HKEY_CURRENT_USER\\", subKey), "FolderFormatPattern_V19.3", null);
                    if (value != null)
                    {
                        using (RegistryKey hedgeKey = Registry.CurrentUser.OpenSubKey(subKey, true))
                        {
                            if (hedgeKey != null)
                            {
                                hedgeKey.DeleteValue("FolderFormatPattern_V19.3");
                            }
                        }
                        Registry.SetValue(string.Concat("HKEY_CURRENT_USER\\", subKey), "FolderFormatPattern", value.ToString(), RegistryValueKind.String);
                    }
                }
                catch { }

                try
                {
                    string subKey = "Software\\Hedge";
                    // Converts an integer incrementer to a string padded to three digits. For
                    // example, 7 becomes "007", while 1234 stays "1234". If the value is already a
                    // string, the cast throws and the catch leaves it as it is.
                    int? incrementer = (int?)Registry.GetValue(string.Concat("HKEY_CURRENT_USER\\", subKey), "FolderFormatIncrementer", null);
                    if (incrementer.HasValue)
                    {
                        using (RegistryKey hedgeKey = Registry.CurrentUser.OpenSubKey(subKey, true))
                        {
                            if (hedgeKey != null)
                            {
                                hedgeKey.DeleteValue("FolderFormatIncrementer");
                            }
                        }
                        Registry.SetValue(string.Concat("HKEY_CURRENT_USER\\", subKey), "FolderFormatIncrementer", incrementer.ToString().PadLeft(3, '0'), RegistryValueKind.String);
                    }
                }
                catch { }

                try
                {
                    string folderFormatPattern = GetSetting("FolderFormat").GetValue<string>("Pattern");
                    string renamePattern = GetSetting("Rename").GetValue<string>("Pattern");
                    string filters = GetSetting("Filter").GetValue<string>("Rules");

                    // If any of the three patterns is set, the presets folder is created if
                    // needed, along with an empty CREATE_FIRST_PRESET file.
                    if (!string.IsNullOrEmpty(folderFormatPattern) ||
                        !string.IsNullOrEmpty(renamePattern) ||
                        !string.IsNullOrEmpty(filters))
                    {
                        FileFolderHelper.CreateFolderIfNotExists(Path.Combine(HedgeApplicationDataFolder, PRESETS_FOLDERNAME));
                        // Dispose closes the handle File.Create opens. File.Create empties an
                        // existing file with that name.
                        File.Create(Path.Combine(HedgeApplicationDataFolder, PRESETS_FOLDERNAME, CREATE_FIRST_PRESET)).Dispose();
                    }
                }
                catch { }
            }

            // Version 22.3.1 fix FirstIsPreferred
            if (previousVersion < new Version(22, 3, 1))
            {
                // Replaces the FirstIsPreffered queuing type with AutoQueuing. This step and the
                // ones after it have no try, so an exception here reaches the ApplicationVersion
                // getter.
                if (GetSetting("Queuing").GetValue<QueuingType>() == QueuingType.FirstIsPreffered)
                {
                    GetSetting("Queuing").SetValue(QueuingType.AutoQueuing);
                }
            }

            // Version 23.2 reinstall explorer extension if installed
            if (previousVersion < new Version(23, 2))
            {
                // The default false is returned when the key exists but has no such value, and
                // null when the key itself is missing. Convert.ChangeType then turns a stored
                // number or "True"/"False" text into a bool.
                var explorerExtension = Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Hedge", "ExplorerExtensionEnabled", false);

                if (explorerExtension != null && ((Boolean)Convert.ChangeType(explorerExtension, typeof(Boolean))))
                {
                    // Reinstalls the extension only when the set-as-source context-menu icon path
                    // contains the old executable name, compared case-insensitively. The new
                    // install uses APPLICATION_NAME, EXECUTABLE and URL_PROTOCOL.
                    var exeName = Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Classes\\*\\shell\\" + Hedge.ContextSetAsSource, "Icon", null)?.ToString();
                    if (exeName != null && exeName.ContainsAny(StringComparison.InvariantCultureIgnoreCase, "Hedge.exe"))
                    {
                        ExplorerExtensionManager.Uninstall();
                        ExplorerExtensionManager.Install(APPLICATION_NAME, EXECUTABLE, URL_PROTOCOL);
                    }
                }
            }

            // Version 23.2 set onboarding as viewed by default
            if (previousVersion < new Version(23, 2))
            {
                // For installs upgraded from before 23.2, sets the first-launch flag of the
                // Onboarding setting to true.
                GetSetting("Onboarding").SetValue(true, "OffShootFirstLaunch");
            }
        }

        /// <summary>
        /// Runs from Instance before any setting is used. It writes registry entries only when the
        /// current user has no key under SOFTWARE named by keyHive, and it creates that key first,
        /// so later runs skip all of it.
        /// </summary>
        private void InstallCurrentUserRegistrySettings()
        {
            try
            {
                var keyHive = "Hedge";
                var protocolName = "Hedge".ToLowerInvariant();

                // The key is opened only to test that it exists. Dispose does not reset the local
                // variable, so the null check that follows still tells whether the key was found.
                RegistryKey existingKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + keyHive);
                existingKey?.Dispose();
                if (existingKey == null)
                {
                    // Sets a browser emulation value for processes whose file name equals
                    // EXECUTABLE.
                    Registry.CurrentUser.CreateSubKey("SOFTWARE\\" + keyHive).Dispose();
                    // This entry applies only to a process whose file name equals the value name,
                    // EXECUTABLE.
                    Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION",
                        EXECUTABLE, "11001", RegistryValueKind.DWord);

                    // Register the operating system protocol
                    Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Classes\\" + protocolName, string.Empty, "URL:" + protocolName + " Protocol", RegistryValueKind.String);
                    // Registers protocolName as a URL scheme. The open command passes the whole
                    // URL to the executable as "%1", and the icon is taken from the executable's
                    // resources.
                    Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Classes\\" + protocolName, "URL Protocol", string.Empty, RegistryValueKind.String);
                    Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Classes\\" + protocolName + "\\DefaultIcon", string.Empty,
                        ApplicationInfo.ApplicationLocation + ",-32512", RegistryValueKind.String);
                    Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Classes\\" + protocolName + "\\shell\\open\\command", string.Empty,
                        "\"" + ApplicationInfo.ApplicationLocation + "\" \"%1\"", RegistryValueKind.String);

                    // Prepare for preset registration
                    Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Classes\\." + protocolName, string.Empty, protocolName + "_preset", RegistryValueKind.String);
                    // Maps the extension "." plus protocolName to the ProgID protocolName_preset,
                    // which has its own icon from CompleteIconPath and opens with the same command
                    // line. An exception partway through stops the remaining writes, and the catch
                    // keeps it from reaching Instance.
                    Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Classes\\" + protocolName + "_preset", string.Empty, keyHive + " Preset", RegistryValueKind.String);
                    Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Classes\\" + protocolName + "_preset\\DefaultIcon", string.Empty,
                        CompleteIconPath, RegistryValueKind.String);
                    Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Classes\\" + protocolName + "_preset\\shell\\open\\command", string.Empty,
                        "\"" + ApplicationInfo.ApplicationLocation + "\" \"%1\"", RegistryValueKind.String);
                }
            }
            catch { }
        }

        #endregion
    }
}
