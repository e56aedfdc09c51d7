// Part stand-in: network drive letters are a Windows service this machine does not have. A network
// volume keeps its own root as its network path, there is no free drive letter to map a network
// path to, and disconnecting leaves the mount alone.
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

        /// <summary>
        /// Null: there are no drive letters here.
        /// </summary>
        public static string GetFirstFreeDriveLetter()
        {
            return null;
        }

        public static void MapNetworkDrive(this string driveLetter, string networkPath)
        {
        }
    }
}
