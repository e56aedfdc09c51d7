// Stand-in for the LimeLM licence client (a licence server this machine does not reach). It
// never activates a licence and never starts a trial; every licence check behind it stays in
// force. Only the members the program calls are here.
using System;
using System.Threading.Tasks;
using Resources.Types;

namespace LimeLM
{
    public enum DeactivationType
    {
        Soft,
        Hard
    }

    public class DeactivationEventArgs : EventArgs
    {
        public DeactivationType Deactivation { get; }

        public DeactivationEventArgs(DeactivationType deactivation)
        {
            Deactivation = deactivation;
        }
    }

    /// <summary>
    /// Whether the licence can be turned into a floating licence.
    /// </summary>
    public enum ConversionToFloatingLicense
    {
        yes,
        no
    }

    public class LimeLMProvider
    {
        public static LimeLMProvider Instance { get; } = new LimeLMProvider();

        /// <summary>
        /// Raised when this machine's activation is withdrawn; with no activation it never is.
        /// </summary>
        public event EventHandler<DeactivationEventArgs> Deactivated;

        /// <summary>
        /// Raised when the licence or trial changes; with no licence server it never does.
        /// </summary>
        public event EventHandler LicenseOrTrialChangedEvent;

        /// <summary>
        /// No licence: no key, not Pro, state Failed (the licence check refused it).
        /// </summary>
        public LimeLicenseInformation LicenseInformation { get; } = new LimeLicenseInformation();

        /// <summary>
        /// No server told of any version: no rollback and no latest version.
        /// </summary>
        public AllowedVersion AllowedVersion { get; } = new AllowedVersion();

        /// <summary>
        /// Without a licence there is nothing to upgrade.
        /// </summary>
        public bool UpgradableToPro => false;

        public string ProductKey => LicenseInformation.ProductKey;

        /// <summary>
        /// Without a licence there is nothing to convert.
        /// </summary>
        public ConversionToFloatingLicense ConvertibleToFloatingLicense => ConversionToFloatingLicense.no;

        private LimeLMProvider()
        {
        }

        /// <summary>
        /// The server would mail a trial request; there is none, so no trial is requested.
        /// </summary>
        public void SetTrialMailRequested(string email)
        {
        }

        /// <summary>
        /// The server refuses: no licence becomes floating.
        /// </summary>
        public Task<bool> ConvertToFloating()
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// The licence as the server knows it; here there is none.
    /// </summary>
    public class LimeLicenseInformation
    {
        public string ProductKey { get; } = string.Empty;

        public bool Pro { get; }

        public LicenseState LicenseState { get; } = LicenseState.Failed;

        /// <summary>
        /// Read only for a deactivated licence, which this one never is.
        /// </summary>
        public SoftActivationState SoftActivationState { get; }

        /// <summary>
        /// No licence, so no paid-updates period holds this version back.
        /// </summary>
        public PaidUpdatesState PaidUpdatesState { get; } = PaidUpdatesState.Valid;

        public int Seats { get; }

        public string Email { get; } = string.Empty;

        public DateTime? UpdatesUntil { get; }

        public int LicenseTypeId { get; }
    }

    /// <summary>
    /// The versions the licence allows: the one to roll back to and the latest.
    /// </summary>
    public class AllowedVersion
    {
        public ReleasedVersion RollbackVersion { get; }

        public ReleasedVersion LatestVersion { get; }
    }

    /// <summary>
    /// A released version and where to download it.
    /// </summary>
    public class ReleasedVersion
    {
        public Version Version { get; }

        public string DownloadUrl { get; }

        public DateTime PublishDate { get; }
    }
}
