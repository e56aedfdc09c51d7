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

        private LimeLMProvider()
        {
        }
    }
}
