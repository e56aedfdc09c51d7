/*
 * Extends the shared file-system record with the extension, size and security of an S3 object.
 */
using System.IO;
using System.Security.AccessControl;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace FenleNex.Win.SharedDependencies.S3Controller.FileSystemInfo
{
    public class S3FileInformation : S3FileSystemInformation, IFileInformation
    {
        public string Extension { get; set; }

        public long Size { get; set; }

        public FileSecurity Security { get; set; }

        public S3FileInformation(string path) : base(path)
        {
            // Path.GetExtension keeps the dot: "docs\report.pdf" yields ".pdf", and a name without
            // one yields an empty string.
            Extension = Path.GetExtension(path);
        }
    }
}
