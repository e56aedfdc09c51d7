/*
 * Checks Drive against the machine's own file system. A drive built from a path inside it reports
 * its root, access, sizes and eject state. IndexSize sums file sizes, leaves out the recycle bin
 * and stops on cancellation.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IBusinessLogic.Entities.Storage;
using Utilities.FileSystem;
using Utilities.Hardware;
using Xunit;

namespace Offload.Tests
{
    public class DriveTests
    {
        [Fact]
        public void TheMachinesDriveIsReadAndEjected()
        {
            // The test expects a path inside the root file system to resolve to the drive's root
            // "/".
            var drive = new Drive("/tmp");

            Assert.Equal("/", drive.RootPath);
            Assert.Equal(AccessType.READ_WRITE, drive.ExtendedInformation.Access);
            Assert.False(drive.WriteProtected);
            Assert.NotEmpty(drive.ExtendedInformation.FileSystem);
            // Data size is derived as total minus available; for example, 100 GB total and 40 GB
            // free give 60 GB of data.
            Assert.Equal(drive.TotalBytesSize - drive.BytesAvailable, drive.TotalBytesOfData);
            Assert.NotEqual(StorageType.NETWORK, drive.StorageType);
            Assert.False(drive.IsEjectable);

            // The drive is not ejectable, yet Eject still returns true with an empty message and
            // marks it Ejected.
            Assert.True(drive.Eject(out var errorMessage));
            Assert.Equal(StorageProcessingState.Ejected, drive.ProcessingState);
            Assert.Empty(errorMessage);
        }

        [Fact]
        public async Task TheRecycleBinIsNotCountedAsTheDrivesData()
        {
            // The bin is placed at the root of the temp path's volume; created records whether the
            // test must remove the folder afterwards.
            var recycleBin = Path.Combine(Path.GetPathRoot(Path.GetTempPath()), "$RECYCLE.BIN");
            var created = !Directory.Exists(recycleBin);
            var deleted = Path.Combine(recycleBin, "offload-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(recycleBin);
            File.WriteAllBytes(deleted, new byte[4096]);
            try
            {
                var drive = new Drive("/tmp");

                // With null paths IndexSize must equal the used space minus the bin's size, so the
                // 4096-byte file written into the bin is not counted.
                Assert.Equal(drive.TotalBytesSize - drive.BytesAvailable - RecycleBinHelper.GetSizeOfRecycleBin(drive.RootPath), await drive.IndexSize(null, new CancellationTokenSource()));
            }
            finally
            {
                File.Delete(deleted);
                if (created)
                {
                    Directory.Delete(recycleBin);
                }
            }
        }

        [Fact]
        public async Task ACancelledSizeIndexStopsItsWalk()
        {
            var folder = Path.Combine(Path.GetTempPath(), "drive-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "a.mov"), new byte[100]);
            try
            {
                var drive = new Drive(folder);
                var cancelled = new CancellationTokenSource();
                // The token is cancelled before the call, so the second walk must return 0, while
                // the first walk returns the file's 100 bytes.
                cancelled.Cancel();

                Assert.Equal(100, await drive.IndexSize(new[] { folder }, new CancellationTokenSource()));
                Assert.Equal(0, await drive.IndexSize(new[] { folder }, cancelled));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
