/*
 * Directory counterpart of S3FileSystemInformation that adds a settable DirectorySecurity;
 * S3Client.GetDirectoryInformation builds it from a path alone, without querying the bucket.
 */
using System.Security.AccessControl;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace FenleNex.Win.SharedDependencies.S3Controller.FileSystemInfo
{
    public class S3DirectoryInformation : S3FileSystemInformation, IDirectoryInformation
    {
        public DirectorySecurity Security { get; set; }


        public S3DirectoryInformation(string path) : base(path)
        {

        }
    }
}
