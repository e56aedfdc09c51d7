using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BrateNix;
using ExecutionLogic.Sidecar;
using FenleNex.Win.SharedDependencies.MHL.Data;
using FenleNex.Win.SharedDependencies.MHL.Tools;
using IBusinessLogic.Entities.FileSystemInfo;
using IBusinessLogic.Entities.Storage;
using Resources.Types;
using Utilities.Formatting;

namespace ExecutionLogic.Logic
{
    /// <summary>
    /// Writes the ASC MHL generation of this transfer in the "ascmhl" folder of its history root
    /// (the transfer's destination folder, or the destination storage's root when none is given),
    /// and lists it in the chain file there.
    /// </summary>
    public partial class MHLSidecarProcessor
    {
        private static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Transfers to the same storage share its chain file, so it is read and written by one
        /// processor at a time.
        /// </summary>
        private static readonly object m_ChainLock = new object();

        private readonly List<MhlFileEntry> m_Entries = new List<MhlFileEntry>();
        private string m_HashFormat;
        private string m_ManifestFileName;
        private int m_SequenceNumber;
        private DateTime m_CreationDate;

        /// <summary>
        /// The folder the history describes; the storage's root when not set.
        /// </summary>
        public string HistoryRoot { get; set; }

        private void ProcessSidecarMHL(SidecarMHL sidecarMHL)
        {
            // A failure is logged and the worker goes on; the next write lists every file again.
            try
            {
                if (m_HashFormat == null)
                {
                    m_HashFormat = MhlHashFormat.FromHashType(SettingProvider.Instance.GetSetting("Hashing").GetValue<HashTypeEnum>("HashType"));
                }

                var path = GetPathInHistory(sidecarMHL.Destination);

                // Files without a hash cannot be listed, and histories copied from the source are
                // left out as the manifest's ignore patterns say.
                if (m_HashFormat != null && !string.IsNullOrEmpty(sidecarMHL.Hash) && !path.Split('/').Contains(AscMhlFile.FolderName, StringComparer.InvariantCultureIgnoreCase))
                {
                    var entry = new MhlFileEntry
                    {
                        Path = path,
                        Size = sidecarMHL.Size,
                        CreationDate = sidecarMHL.CreationTimeUtc,
                        LastModificationDate = sidecarMHL.LastWriteTimeUtc,
                        HashDate = sidecarMHL.HashDate
                    };
                    entry.Hashes[m_HashFormat] = sidecarMHL.Hash.ToLowerInvariant();
                    m_Entries.Add(entry);
                }

                // The generation is rewritten only when no further file is waiting, so files that
                // arrive faster than it is written are listed in one go, and the last file is
                // always written.
                if (m_Entries.Count > 0 && (!m_ProcessQueue.TryPeek(out var next) || next == null))
                {
                    WriteGeneration();
                }
            }
            catch (Exception e)
            {
                m_Logger.Error($"Writing the ASC MHL for '{sidecarMHL.Destination}' failed: {e.Message}");
            }
        }

        /// <summary>
        /// Writes the manifest with every file so far and puts it in the chain. The first write
        /// takes the sequence number after the last one in the chain.
        /// </summary>
        private void WriteGeneration()
        {
            var storage = m_StreamProvider as IStorage;
            var ascmhlFolder = HistoryRoot != null ? Path.Combine(HistoryRoot, AscMhlFile.FolderName) : storage != null ? storage.GetFullPath(AscMhlFile.FolderName) : AscMhlFile.FolderName;
            var chainFileName = Path.Combine(ascmhlFolder, AscMhlFile.ChainFileName);

            lock (m_ChainLock)
            {
                (m_StreamProvider as IFileSystem)?.CreateFolderIfNotExists(ascmhlFolder);

                var chain = ReadChain(chainFileName);

                if (m_ManifestFileName == null)
                {
                    m_SequenceNumber = chain.Count > 0 ? chain.Max(e => e.SequenceNumber) + 1 : 1;
                    m_CreationDate = DateTime.UtcNow;
                    m_ManifestFileName = AscMhlFile.BuildManifestFileName(m_SequenceNumber, GetRootName(HistoryRoot != null ? Path.GetFileName(HistoryRoot.TrimEnd('\\', '/')) : storage?.VolumeName), m_CreationDate);
                }

                // Built in memory first: the chain needs the manifest's C4 id, and a bucket's
                // streams cannot be read back.
                byte[] manifest;
                using (var memoryStream = new MemoryStream())
                {
                    AscMhlFile.WriteManifest(memoryStream, m_Entries, m_CreationDate, SettingProvider.Instance.AppName, SettingProvider.Instance.ApplicationVersion.ToString());
                    manifest = memoryStream.ToArray();
                }

                using (var stream = m_StreamProvider.GetStream(Path.Combine(ascmhlFolder, m_ManifestFileName), FileMode.Create, FileAccess.Write))
                {
                    stream.Write(manifest, 0, manifest.Length);
                }

                chain.RemoveAll(e => e.SequenceNumber == m_SequenceNumber);
                chain.Add(new MhlChainEntry(m_SequenceNumber, m_ManifestFileName, C4Id.Compute(manifest)));

                using (var stream = m_StreamProvider.GetStream(chainFileName, FileMode.Create, FileAccess.Write))
                {
                    AscMhlFile.WriteChain(stream, chain);
                }
            }
        }

        /// <summary>
        /// A missing or unreadable chain starts a new history.
        /// </summary>
        private List<MhlChainEntry> ReadChain(string chainFileName)
        {
            try
            {
                using (var stream = m_StreamProvider.GetStream(chainFileName, FileMode.Open, FileAccess.Read))
                {
                    return AscMhlFile.ReadChain(stream);
                }
            }
            catch (Exception e)
            {
                m_Logger.Debug($"No ASC MHL chain read at '{chainFileName}': {e.Message}");
                return new List<MhlChainEntry>();
            }
        }

        /// <summary>
        /// The destination relative to the history root with forward slashes, e.g.
        /// "A001/A001C001.mov".
        /// </summary>
        private string GetPathInHistory(string destination)
        {
            var storage = m_StreamProvider as IStorage;
            var path = HistoryRoot != null && destination.StartsWith(HistoryRoot, StringComparison.InvariantCultureIgnoreCase) ? destination.Substring(HistoryRoot.Length)
                : storage != null ? storage.GetRelativePathFromRoot(destination) : destination;

            return path.Replace('\\', '/').TrimStart('/');
        }

        /// <summary>
        /// The history root's name goes into the manifest's file name; "root" when it has none
        /// that a file name can hold.
        /// </summary>
        private static string GetRootName(string rootName)
        {
            var name = rootName.RemoveForbiddenFileCharacters(true);

            return string.IsNullOrEmpty(name) ? "root" : name;
        }
    }
}
