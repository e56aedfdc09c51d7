// Part stand-in: mapping and disconnecting network drive letters is a Windows shell service that
// this machine does not have. A network volume keeps its own root as its network path, and
// disconnecting leaves the mount alone.
namespace Utilities.FileSystem
{
    public static class NetworkPathHelper
    {
        public static string GetNetworkPath(string rootPath)
        {
            return rootPath;
        }

        public static void DisconnectNetworkDrive(string rootPath, bool force)
        {
        }
    }
}
