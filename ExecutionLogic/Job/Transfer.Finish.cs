using System;
using Resources.Types;

namespace ExecutionLogic.Job
{
    public partial class Transfer
    {
        private bool m_Finished;

        /// <summary>
        /// Ends the transfer once, however often it is called (the last result, the transfer job
        /// and a fatal error all call it): the sidecar workers are stopped, the copies are checked
        /// on the destination and the end state is set from the results (a cancel keeps its
        /// state), the transfer log is written when the transfer had work planned, the source is
        /// told its state, the post-transfer integrations run after a completed copy, and the
        /// engine is told through ExecutionEvent.
        /// </summary>
        public void Finish(Exception exception = null)
        {
            lock (m_Lock)
            {
                if (m_Finished)
                {
                    return;
                }
                m_Finished = true;
            }

            EndTime = DateTime.Now;
            m_SidecarProcessors.ForEach(scp => scp.CreateSidecar(null));

            if (!m_CanceledByUser)
            {
                ValidateTransferOnDestination();
                SetJobStatus(exception);
            }

            CreateTransferLogAndEvent(Status == JobStatus.CANCELED, ProcessList.Count > 0);
            SetSourceNodeStateToNotify(Status);

            if (Status == JobStatus.COMPLETED || Status == JobStatus.COMPLETEDWITHWARNINGS)
            {
                FirePostTransferIntegrations();
            }

            InvokeExecutionEvent();
        }

        /// <summary>
        /// Stops this destination's copy and ends the transfer as cancelled; the reason is kept as
        /// the error description.
        /// </summary>
        public void Cancel(string reason = null)
        {
            if (m_Finished)
            {
                return;
            }

            m_CanceledByUser = true;
            m_ErrorDescription = reason;
            Status = JobStatus.CANCELED;
            TransferGroup.Cancel(Index);
            Finish(null);
        }
    }
}
