/*
 * Record of name, path, timestamps and attributes that the S3 file and directory information types
 * share. Name and FullPath are fixed at construction, while the other fields are settable and
 * start at their defaults. Hidden is computed from Attributes rather than stored.
 */
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;
using System.IO;

namespace FenleNex.Win.SharedDependencies.S3Controller.FileSystemInfo
{
    public class S3FileSystemInformation : IFileSystemInformation
    {
        public string Name { get; }

        public string FullPath { get; }

        public bool Exists { get; set; }

        public bool Hidden
        {
            get
            {
                // Bit test: Attributes of Hidden|ReadOnly gives true, and the default value of 0
                // gives false.
                return (Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
            }
        }
        
        public System.DateTime LastAccessTimeUtc { get; set; }

        public System.DateTime CreationTimeUtc { get; set; }

        public System.DateTime LastWriteTimeUtc { get; set; }

        public FileAttributes Attributes { get; set; }

        public S3FileSystemInformation(string path)
        {
            this.FullPath = path;
            // Path.GetFileName takes the text after the last separator: "docs\report.pdf" gives
            // "report.pdf", and a path ending in a separator gives an empty name.
            this.Name = Path.GetFileName(path);
        }
    }
}
