using System;
using System.Collections.Generic;

namespace FenleNex.Win.SharedDependencies.MHL.Data
{
    /// <summary>
    /// One file of an ASC MHL manifest: its path, size, dates and hash values by format name
    /// (e.g. "xxh64").
    /// </summary>
    public class MhlFileEntry
    {
        public MhlFileEntry()
        {
            Hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Relative to the history's root with forward slashes in a manifest; a full path in
        /// MhlController.FileHashes.
        /// </summary>
        public string Path { get; set; }

        public long Size { get; set; }

        public DateTime? CreationDate { get; set; }

        public DateTime? LastModificationDate { get; set; }

        public DateTime HashDate { get; set; }

        public Dictionary<string, string> Hashes { get; private set; }
    }
}
