// Stand-in for the LimeLM licence client (a licence server this machine does not reach). It
// never activates a licence and never starts a trial; every licence check behind it stays in
// force. Only the members the program calls are here.
using System;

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
        /// No licence: no key, not Pro, state NONE.
        /// </summary>
        public LicenseInformation LicenseInformation { get; } = new LicenseInformation();

        private LimeLMProvider()
        {
        }
    }

    public class LicenseInformation
    {
        public string ProductKey { get; } = string.Empty;

        public bool Pro { get; }

        public Resources.Types.LicenseState LicenseState { get; } = Resources.Types.LicenseState.NONE;
    }
}
