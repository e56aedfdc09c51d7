/*
 * Writes a JSON sidecar next to each copied file, using a background worker. CreateSidecar filters
 * copy results and queues (source, destination) pairs. The worker started by the constructor
 * drains that queue. For each pair it builds the sidecar text from the configured parameters plus
 * any per-source overrides, and writes it beside the destination with a .json extension. A null
 * result is queued as a stop marker. The lock on m_ThreadSync, with Monitor.Pulse and Wait, lets
 * the worker sleep until work arrives.
 */
namespace ExecutionLogic.Logic
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using ExecutionLogic.Process;
    using ExecutionLogic.Sidecar;
    using IBusinessLogic.Entities.Process;
    using LongPath;
    using Utilities.StringExtensions;

    public class IconikSidecarProcessor : ISidecarProcessor
    {
        #region Members

        private ConcurrentQueue<Tuple<string, string>> m_ProcessQueue;
        private readonly object m_ThreadSync = new object();
        private Dictionary<string, string> m_IconikParameters;
        /// <summary>
        /// Per-file overrides keyed by the source path given to CreateSidecar; each inner
        /// dictionary replaces the matching keys of m_IconikParameters.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> m_ClipReviewValues;
        /// <summary>
        /// When this is null or empty, every non-hidden file that is not .json gets a sidecar.
        /// </summary>
        private string[] m_IconikSidecarExtensions;
        private static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion
        public IconikSidecarProcessor(Dictionary<string, string> iconikParameters, Dictionary<string, Dictionary<string, string>> clipReviewValues, string[] iconikSidecarExtensions)
        {
            this.m_IconikParameters = iconikParameters;
            this.m_ClipReviewValues = clipReviewValues;
            this.m_IconikSidecarExtensions = iconikSidecarExtensions;
            this.m_ProcessQueue = new ConcurrentQueue<Tuple<string, string>>();
            // The worker runs until it dequeues the null stop marker, so callers must finish with
            // CreateSidecar(null).
            ThreadPool.QueueUserWorkItem(_ => this.ProcessQueue());
        }
        #region Public Functions

        public void CreateSidecar(IProcessResult result)
        {
            lock (this.m_ThreadSync)
            {
                // Done for exit process
                if (result == null)
                {
                    this.m_ProcessQueue.Enqueue(null);
                }
                else if (!((CopyFileResultSucces)result).FileInformation.Hidden)
                {
                    var copyResult = (CopyFileResultSucces)result;

                    // Copied .json files get no sidecar of their own.
                    if (!copyResult.Source.EndsWith(".json", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (this.m_IconikSidecarExtensions == null || this.m_IconikSidecarExtensions.Length == 0 || copyResult.Source.EndsWithAny(StringComparison.InvariantCultureIgnoreCase, this.m_IconikSidecarExtensions))
                        {
                            this.m_ProcessQueue.Enqueue(new Tuple<string, string>(copyResult.Source, copyResult.Destination));
                        }
                    }
                }

                // This pulses even when nothing was queued; the worker rechecks the queue in its
                // wait loop, so an extra pulse does no harm.
                Monitor.Pulse(this.m_ThreadSync);
            }
        }

        #endregion
        #region Private Functions

        private void ProcessQueue()
        {
            while (true)
            {
                Tuple<string, string> sidecar;
                lock (this.m_ThreadSync)
                {
                    // Looping on TryDequeue covers a wake-up with an empty queue; Monitor.Wait
                    // releases the lock so CreateSidecar can enqueue in the meantime.
                    while (!this.m_ProcessQueue.TryDequeue(out sidecar))
                    {
                        Monitor.Wait(this.m_ThreadSync);
                    }
                }

                if (sidecar == null)
                {
                    break;
                }

                // The file is written outside the lock, so producers are not held up by disk I/O.
                this.ProcessSidecarIconik(sidecar);
            }
        }

        private void ProcessSidecarIconik(Tuple<string, string> sidecar)
        {
            // A failure for this file is logged and the worker keeps draining the queue.
            try
            {
                // Example: the destination D:\clips\A001.mov gets D:\clips\A001.json, and
                // FileMode.Create overwrites any existing file of that name.
                var iconikFileName = LongPath.Path.ChangeExtension(sidecar.Item2, ".json");
                using (FileStream fileStream = new FileStream(iconikFileName, FileMode.Create))
                {
                    using (TextWriter tw = new StreamWriter(fileStream))
                    {
                        tw.WriteLine(this.CreateIconikSidecar(sidecar.Item1));
                        fileStream.SetLength(fileStream.Position);
                    }
                }
            }
            catch (Exception e)
            {
                m_Logger.Error($"Writing the Iconik sidecar for '{sidecar.Item2}' failed: {e.Message}");
            }
        }

        private string CreateIconikSidecar(string fileName)
        {
            if (this.m_ClipReviewValues == null || this.m_ClipReviewValues.Count == 0)
            {
                return new SidecarIconik(this.m_IconikParameters).ToString();
            }

            // Example: parameters {a:1, b:2} and an entry {b:9, c:3} for this source give {a:1,
            // b:9, c:3}; a source with no entry gets an unchanged copy of the parameters.
            var clipReviewValues = this.m_IconikParameters.ToDictionary(k => k.Key, k => k.Value.ToString());
            // The lookup uses the source path, not the destination.
            this.m_ClipReviewValues.TryGetValue(fileName, out var fileClipreview);

            if (fileClipreview != null)
            {
                foreach (var value in fileClipreview)
                {
                    clipReviewValues[value.Key] = value.Value;
                }
            }

            return new SidecarIconik(clipReviewValues).ToString();
        }

        #endregion
    }
}
