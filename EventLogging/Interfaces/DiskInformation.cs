using System;

namespace EventLogging.Interfaces
{
    /// <summary>
    /// A disk as the engine reports it in disk events; removed, idle and busy disks carry only
    /// their title and root.
    /// </summary>
    public class DiskInformation
    {
        public bool Allowed { get; set; }

        public long AvailableDiskSpace { get; set; }

        public long DiskSize { get; set; }

        public DateTime MountedAt { get; set; }

        public string DeviceName { get; set; }

        public string Title { get; set; }

        public string RootFilePath { get; set; }

        public bool Hidden { get; set; }

        public string ProtocolName { get; set; }

        public string VolumeKind { get; set; }

        public string ModelName { get; set; }
    }
}
