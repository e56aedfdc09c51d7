// Stand-in for WMI's System.Management searcher: Mono's throws NotImplementedException. It answers
// the two ASSOCIATORS queries RalleLorHelper makes (disk drive to partition, partition to logical
// disk) from the card list file that the environment variable RALLELOR_CARDS names, the same list
// the refreshprodll stand-in reports: one card a line, "<disk name> <drive> <sanitize 0|1>".
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Associators = new Regex(@"^ASSOCIATORS OF \{(\w+)\.DeviceID='((?:[^'\\]|\\.)*)'\} WHERE AssocClass = (\w+)$");
        private const string PartitionSuffix = ", Partition #0";
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        /// <summary>
        /// Only ASSOCIATORS queries of this exact form are answered; any other WQL query throws
        /// ManagementException here, while System.Management runs it against WMI.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var match = Associators.Match(_query);
            if (!match.Success)
                throw new ManagementException("Invalid query: " + _query);

            var deviceId = match.Groups[2].Value.Replace("\\'", "'");
            var results = new List<ManagementObject>();
            foreach (var card in Cards())
            {
                if (match.Groups[3].Value == "Win32_DiskDriveToDiskPartition" && card[0] == deviceId)
                    results.Add(new ManagementObject("DeviceID", card[0] + PartitionSuffix));
                else if (match.Groups[3].Value == "Win32_LogicalDiskToPartition" && card[0] + PartitionSuffix == deviceId)
                    results.Add(new ManagementObject("Name", card[1]));
            }
            return new ManagementObjectCollection(results);
        }

        private static IEnumerable<string[]> Cards()
        {
            var path = Environment.GetEnvironmentVariable("RALLELOR_CARDS");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return Enumerable.Empty<string[]>();
            return File.ReadAllLines(path)
                .Where(line => !line.StartsWith("#"))
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length >= 3);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        internal ManagementObject(string property, object value)
        {
            _properties[property] = value;
        }

        /// <summary>
        /// A property name other than the one given at construction throws KeyNotFoundException
        /// here, where System.Management throws ManagementException.
        /// </summary>
        public object this[string propertyName] => _properties[propertyName];
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
