/*
 * Queues MHL sidecar work for copy results and handles it on a background worker started by the
 * constructor. It uses a lock with Monitor.Pulse and Wait to hand items to the worker, and
 * ProcessSidecarMHL does the per-item work with m_StreamProvider.
 */
namespace ExecutionLogic.Logic
{
    using System.Collections.Concurrent;
    using System.Threading;
    using ExecutionLogic.Process;
    using ExecutionLogic.Sidecar;
    using IBusinessLogic.Entities.Process;
    using IBusinessLogic.Entities.Storage;

    public partial class MHLSidecarProcessor : ISidecarProcessor
    {
        #region Members

        private ConcurrentQueue<SidecarMHL> m_ProcessQueue;
        private readonly IStreamProvider m_StreamProvider;
        private readonly object m_ThreadSync = new object();

        #endregion
        public MHLSidecarProcessor(IStreamProvider streamProvider)
        {
            this.m_StreamProvider = streamProvider;
            this.m_ProcessQueue = new ConcurrentQueue<SidecarMHL>();
            ThreadPool.QueueUserWorkItem(_ => this.ProcessQueue());
        }
        #region Public Functions

        public void CreateSidecar(IProcessResult result)
        {
            lock (this.m_ThreadSync)
            {
                // Done for exit process
                if (result != null)
                {
                    // Nothing is filtered here; a result that is not a CopyFileResultSucces
                    // reaches SidecarMHL as null.
                    this.m_ProcessQueue.Enqueue(new SidecarMHL(result as CopyFileResultSucces));
                }
                else
                {
                    // Null is the stop marker: the worker exits when it dequeues it.
                    this.m_ProcessQueue.Enqueue(null);
                }

                Monitor.Pulse(this.m_ThreadSync);
            }
        }

        #endregion
        #region Private Functions

        private void ProcessQueue()
        {
            while (true)
            {
                SidecarMHL sidecarMHL;
                lock (this.m_ThreadSync)
                {
                    // Wait releases the lock until CreateSidecar pulses; the loop rechecks because
                    // a wake-up does not guarantee an item.
                    while (!this.m_ProcessQueue.TryDequeue(out sidecarMHL))
                    {
                        Monitor.Wait(this.m_ThreadSync);
                    }
                }

                if (sidecarMHL == null)
                {
                    break;
                }

                this.ProcessSidecarMHL(sidecarMHL);
            }
        }

        #endregion
    }
}
