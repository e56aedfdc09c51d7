using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FenleNex.Win.SharedDependencies.MHL.Data;
using FenleNex.Win.SharedDependencies.MHL.Interfaces;
using FenleNex.Win.SharedDependencies.MHL.Tools;

namespace FenleNex.Win.SharedDependencies.MHL
{
    /// <summary>
    /// Collects the ASC MHL histories found in a source while it is indexed and, once indexing is
    /// done, reads their manifests into the known hash values of each file.
    /// </summary>
    public class MhlController : IDisposable
    {
        private static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly object m_Lock = new object();
        private volatile bool m_Disposed;

        public event MhlProgressChangedEventHandler ProgressChanged;

        public MhlController()
        {
            Scopes = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            FileHashes = new Dictionary<string, MhlFileEntry>(StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The folders that hold an ascmhl history.
        /// </summary>
        public HashSet<string> Scopes { get; private set; }

        /// <summary>
        /// The files the histories know, by full path; a file listed in several generations keeps
        /// the hash values of all of them, later ones winning per format.
        /// </summary>
        public Dictionary<string, MhlFileEntry> FileHashes { get; private set; }

        /// <summary>
        /// Called by indexing for every "ascmhl" folder it meets; the folder holding it becomes a
        /// scope. Nothing is read yet.
        /// </summary>
        public void AddAscMhlFolder(string ascmhlFolder)
        {
            var scope = Path.GetDirectoryName(ascmhlFolder.TrimEnd('\\', '/'));

            lock (m_Lock)
            {
                Scopes.Add(scope);
            }
        }

        /// <summary>
        /// Reads every manifest of every scope, oldest generation first, into FileHashes; stops
        /// early once disposed. A manifest that cannot be read is reported and skipped.
        /// </summary>
        public void FinalizeMhlProcessing()
        {
            List<Tuple<string, string>> manifests;
            lock (m_Lock)
            {
                manifests = Scopes.SelectMany(scope => GetManifests(scope).Select(manifest => Tuple.Create(scope, manifest))).ToList();
            }

            foreach (var manifest in manifests)
            {
                if (m_Disposed)
                {
                    return;
                }

                string error = null;
                try
                {
                    using (var stream = new FileStream(manifest.Item2, FileMode.Open, FileAccess.Read))
                    {
                        AddEntries(manifest.Item1, AscMhlFile.ReadManifest(stream));
                    }
                }
                catch (Exception e)
                {
                    error = e.Message;
                    m_Logger.Warn($"Reading ASC MHL manifest '{manifest.Item2}' failed: {e.Message}");
                }

                ProgressChanged?.Invoke(this, manifests.Count, manifest.Item2, FileHashes.Count, error, false);
            }

            ProgressChanged?.Invoke(this, manifests.Count, null, FileHashes.Count, null, true);
        }

        public void Dispose()
        {
            m_Disposed = true;
        }

        /// <summary>
        /// The manifests of a history; the sequence number that starts their names sorts them
        /// oldest first.
        /// </summary>
        private static IEnumerable<string> GetManifests(string scope)
        {
            var folder = Path.Combine(scope, AscMhlFile.FolderName);
            if (!Directory.Exists(folder))
            {
                return Enumerable.Empty<string>();
            }

            return Directory.GetFiles(folder, "*" + AscMhlFile.ManifestExtension).OrderBy(file => Path.GetFileName(file), StringComparer.Ordinal);
        }

        private void AddEntries(string scope, List<MhlFileEntry> entries)
        {
            lock (m_Lock)
            {
                foreach (var entry in entries)
                {
                    // Manifest paths are relative to the scope and always use forward slashes.
                    var fullPath = Path.Combine(scope, entry.Path.Replace('/', Path.DirectorySeparatorChar));

                    if (FileHashes.TryGetValue(fullPath, out var known))
                    {
                        foreach (var hash in entry.Hashes)
                        {
                            known.Hashes[hash.Key] = hash.Value;
                        }

                        known.Size = entry.Size;
                        known.CreationDate = entry.CreationDate;
                        known.LastModificationDate = entry.LastModificationDate;
                        known.HashDate = entry.HashDate;
                    }
                    else
                    {
                        entry.Path = fullPath;
                        FileHashes.Add(fullPath, entry);
                    }
                }
            }
        }
    }
}
