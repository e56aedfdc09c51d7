using IBusinessLogic.Entities.Process;

namespace IBusinessLogic.Entities.Job.JobEventArgs
{
    /// <summary>
    /// Raised with the result of a verification that did not match.
    /// </summary>
    public class VerificationFailedEventArgs : JobExecutionEventArgs
    {
        /// <summary>
        /// A value indicating if the hash of the source and destination file match.
        /// </summary>
        public IProcessResult VerificationResult { get; private set; }

        public VerificationFailedEventArgs(IProcessResult verificationResult)
        {
            VerificationResult = verificationResult;
        }
    }
}
