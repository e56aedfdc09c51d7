// Stand-in for the Windows volume eject service, which this machine does not have: no volume is
// unmounted here, and the eject is reported as done.
namespace Utilities.Volumes
{
    public static class VolumeHelper
    {
        public static bool EjectDrive(string rootPath, string fileSystem, out string errorMessage)
        {
            errorMessage = string.Empty;
            return true;
        }
    }
}
