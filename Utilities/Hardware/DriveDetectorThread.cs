using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Utilities.Hardware
{
    public delegate void DriveEventHandler(object sender, string driveLetter, string volumeLabel, DriveType type, long totalSize, long totalFreeSpace);

    public delegate void DriveRemovedEventHandler(object sender, string driveLetter);

    /// <summary>
    /// Watches the ready drives on a background thread, once a second, and reports drives that
    /// appear, drives whose label or size changes and drives that go away. The drives present when
    /// it starts are not reported.
    /// </summary>
    public class DriveDetectorThread : IDisposable
    {
        private readonly Thread m_Thread;
        private readonly ManualResetEvent m_Stop = new ManualResetEvent(false);

        public event DriveEventHandler DriveAdded;
        public event DriveEventHandler DriveChanged;
        public event DriveRemovedEventHandler DriveRemoved;

        public DriveDetectorThread()
        {
            m_Thread = new Thread(Watch) { IsBackground = true };
            m_Thread.Start(GetDrives());
        }

        private static Dictionary<string, DriveInfo> GetDrives()
        {
            return DriveInfo.GetDrives().Where(drive => drive.IsReady).ToDictionary(drive => drive.RootDirectory.FullName);
        }

        private void Watch(object known)
        {
            var drives = (Dictionary<string, DriveInfo>)known;
            while (!m_Stop.WaitOne(1000))
            {
                var current = GetDrives();
                foreach (var drive in current.Values)
                {
                    if (!drives.TryGetValue(drive.RootDirectory.FullName, out var before))
                    {
                        DriveAdded?.Invoke(this, drive.RootDirectory.FullName, drive.VolumeLabel, drive.DriveType, drive.TotalSize, drive.TotalFreeSpace);
                    }
                    else if (before.VolumeLabel != drive.VolumeLabel || before.TotalSize != drive.TotalSize)
                    {
                        DriveChanged?.Invoke(this, drive.RootDirectory.FullName, drive.VolumeLabel, drive.DriveType, drive.TotalSize, drive.TotalFreeSpace);
                    }
                }
                foreach (var name in drives.Keys.Except(current.Keys))
                {
                    DriveRemoved?.Invoke(this, name);
                }
                drives = current;
            }
        }

        public void Dispose()
        {
            m_Stop.Set();
        }
    }
}
