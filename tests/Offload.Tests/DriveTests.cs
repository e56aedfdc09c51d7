using IBusinessLogic.Entities.Storage;
using Utilities.Hardware;
using Xunit;

namespace Offload.Tests
{
    public class DriveTests
    {
        [Fact]
        public void TheMachinesDriveIsReadAndEjected()
        {
            var drive = new Drive("/tmp");

            Assert.Equal("/", drive.RootPath);
            Assert.Equal(AccessType.READ_WRITE, drive.ExtendedInformation.Access);
            Assert.False(drive.WriteProtected);
            Assert.NotEmpty(drive.ExtendedInformation.FileSystem);
            Assert.Equal(drive.TotalBytesSize - drive.BytesAvailable, drive.TotalBytesOfData);
            Assert.NotEqual(StorageType.NETWORK, drive.StorageType);
            Assert.False(drive.IsEjectable);

            Assert.True(drive.Eject(out var errorMessage));
            Assert.Equal(StorageProcessingState.Ejected, drive.ProcessingState);
            Assert.Empty(errorMessage);
        }
    }
}
