/*
 * Turns ASC MHL histories to and from XML with LINQ to XML. Reading matches elements by local name
 * and falls back to zero or null for missing or unparseable values, while writing always uses the
 * fixed manifest or chain namespace. Both writers end in Save, which emits indented UTF-8 and
 * leaves the caller's stream open. Manifest names carry a zero-padded sequence number, so sorting
 * them by name sorts them by generation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using FenleNex.Win.SharedDependencies.MHL.Data;

namespace FenleNex.Win.SharedDependencies.MHL.Tools
{
    /// <summary>
    /// Reads and writes the files of an ASC MHL v2.0 history: generation manifests
    /// (NNNN_folder_date.mhl) and the chain file, both in the root's "ascmhl" folder.
    /// </summary>
    public static class AscMhlFile
    {
        /// <summary>
        /// Also written as the ignore patterns of each manifest, so a history does not list its own
        /// folder.
        /// </summary>
        public const string FolderName = "ascmhl";
        public const string ChainFileName = "ascmhl_chain.xml";
        public const string ManifestExtension = ".mhl";

        /// <summary>
        /// Used only when writing; ReadManifest and ReadChain ignore namespaces.
        /// </summary>
        private const string ManifestNamespace = "urn:ASC:MHL:v2.0";
        private const string ChainNamespace = "urn:ASC:MHL:DIRECTORY:v2.0";

        /// <summary>
        /// E.g. "0002_A001_2024-03-07_090502Z.mhl"; the date is written in UTC.
        /// </summary>
        public static string BuildManifestFileName(int sequenceNumber, string rootName, DateTime creationDate)
        {
            // D4 pads the sequence number to four digits, e.g. 2 becomes "0002", so ordinal name
            // order matches sequence order up to 9999; ToUniversalTime treats an Unspecified date
            // as local time.
            return string.Format(CultureInfo.InvariantCulture, "{0:D4}_{1}_{2:yyyy-MM-dd_HHmmss}Z{3}", sequenceNumber, rootName, creationDate.ToUniversalTime(), ManifestExtension);
        }

        /// <summary>
        /// The files of one manifest, paths as written (relative to the root). Elements are matched
        /// by local name, so the namespace does not matter.
        /// </summary>
        public static List<MhlFileEntry> ReadManifest(Stream stream)
        {
            var entries = new List<MhlFileEntry>();
            // Malformed XML throws here and nothing is returned; the caller decides how to handle
            // it.
            var document = XDocument.Load(stream);

            // Descendants searches every depth, so hash elements are found wherever they sit in
            // the document.
            foreach (var hash in document.Descendants().Where(e => e.Name.LocalName == "hash"))
            {
                var path = hash.Elements().FirstOrDefault(e => e.Name.LocalName == "path");
                // A hash without a path element cannot be tied to a file and is skipped.
                if (path == null)
                {
                    continue;
                }

                var entry = new MhlFileEntry
                {
                    Path = path.Value.Trim(),
                    Size = ReadLong(path.Attribute("size")),
                    CreationDate = ReadDate(path.Attribute("creationdate")),
                    LastModificationDate = ReadDate(path.Attribute("lastmodificationdate"))
                };

                // Array Contains compares ordinally, so only lower-case names such as "xxh64"
                // count; other children of hash are ignored.
                foreach (var value in hash.Elements().Where(e => MhlHashFormat.All.Contains(e.Name.LocalName)))
                {
                    entry.Hashes[value.Name.LocalName] = value.Value.Trim();
                    // The last parseable hashdate wins; when none parses, HashDate keeps
                    // default(DateTime).
                    entry.HashDate = ReadDate(value.Attribute("hashdate")) ?? entry.HashDate;
                }

                entries.Add(entry);
            }

            return entries;
        }

        /// <summary>
        /// Writes one generation of a transfer: every entry with its size, dates and hashes, each
        /// hash marked "original" for this history.
        /// </summary>
        public static void WriteManifest(Stream stream, IEnumerable<MhlFileEntry> entries, DateTime creationDate, string toolName, string toolVersion)
        {
            XNamespace ns = ManifestNamespace;

            var hashes = new XElement(ns + "hashes");
            foreach (var entry in entries)
            {
                // Path is written as given, so callers must pass the root-relative, forward-slash
                // form; size is always written, dates only when known.
                var path = new XElement(ns + "path", entry.Path, new XAttribute("size", entry.Size));
                if (entry.CreationDate.HasValue)
                {
                    path.Add(new XAttribute("creationdate", FormatDate(entry.CreationDate.Value)));
                }

                if (entry.LastModificationDate.HasValue)
                {
                    path.Add(new XAttribute("lastmodificationdate", FormatDate(entry.LastModificationDate.Value)));
                }

                var hash = new XElement(ns + "hash", path);
                foreach (var value in entry.Hashes)
                {
                    // The dictionary key becomes the element name, so it must be a valid XML name;
                    // every hash of an entry shares its single HashDate.
                    hash.Add(new XElement(ns + value.Key, value.Value,
                        new XAttribute("action", "original"),
                        new XAttribute("hashdate", FormatDate(entry.HashDate))));
                }

                hashes.Add(hash);
            }

            var document = new XDocument(
                new XDeclaration("1.0", "UTF-8", null),
                new XElement(ns + "hashlist",
                    new XAttribute("version", "2.0"),
                    new XElement(ns + "creatorinfo",
                        new XElement(ns + "creationdate", FormatDate(creationDate)),
                        new XElement(ns + "hostname", Environment.MachineName),
                        new XElement(ns + "tool", toolName, new XAttribute("version", toolVersion))),
                    new XElement(ns + "processinfo",
                        new XElement(ns + "process", "transfer"),
                        new XElement(ns + "ignore",
                            new XElement(ns + "pattern", FolderName),
                            new XElement(ns + "pattern", FolderName + "/"))),
                    hashes));

            Save(document, stream);
        }

        public static List<MhlChainEntry> ReadChain(Stream stream)
        {
            var document = XDocument.Load(stream);

            // A missing or unparseable sequencenr gives 0, and a missing path or c4 element gives
            // null, so a partial chain still loads.
            return document.Descendants()
                .Where(e => e.Name.LocalName == "hashlist")
                .Select(e => new MhlChainEntry(
                    (int)ReadLong(e.Attribute("sequencenr")),
                    e.Elements().FirstOrDefault(p => p.Name.LocalName == "path")?.Value.Trim(),
                    e.Elements().FirstOrDefault(p => p.Name.LocalName == MhlHashFormat.C4)?.Value.Trim()))
                .ToList();
        }

        /// <summary>
        /// Writes the chain in sequence order.
        /// </summary>
        public static void WriteChain(Stream stream, IEnumerable<MhlChainEntry> entries)
        {
            XNamespace ns = ChainNamespace;

            // Entries are sorted here, so callers may pass them in any order; duplicates are
            // written as they are.
            var document = new XDocument(
                new XDeclaration("1.0", "UTF-8", null),
                new XElement(ns + "ascmhldirectory",
                    entries.OrderBy(e => e.SequenceNumber).Select(e =>
                        new XElement(ns + "hashlist",
                            new XAttribute("sequencenr", e.SequenceNumber),
                            new XElement(ns + "path", e.Path),
                            new XElement(ns + MhlHashFormat.C4, e.C4)))));

            Save(document, stream);
        }

        /// <summary>
        /// UTC in ISO 8601 without fractions, e.g. "2024-03-07T09:05:02Z".
        /// </summary>
        private static string FormatDate(DateTime date)
        {
            // Fractions of a second are dropped, e.g. 09:05:02.750 becomes "09:05:02Z".
            return date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        private static DateTime? ReadDate(XAttribute attribute)
        {
            // AssumeUniversal reads a value without offset as UTC and AdjustToUniversal converts
            // one with an offset, e.g. "2024-03-07T10:05:02+01:00" gives 09:05:02 UTC; anything
            // unparseable gives null.
            if (attribute != null && DateTime.TryParse(attribute.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date))
            {
                return date;
            }

            return null;
        }

        private static long ReadLong(XAttribute attribute)
        {
            // A missing attribute or bad text leaves value at 0, so callers cannot tell 0 from
            // absent.
            long.TryParse(attribute?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value);
            return value;
        }

        private static void Save(XDocument document, Stream stream)
        {
            // UTF-8 without a byte order mark, as the ASC MHL tools write it.
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, IndentChars = "  " };
            // CloseOutput is left false, so disposing the writer flushes it but the stream stays
            // open for its owner.
            using (var writer = XmlWriter.Create(stream, settings))
            {
                document.Save(writer);
            }
        }
    }
}
