/*
 * Describes a file with its extension, size, existence and access-control security. It can be
 * built from a LongPath file info, read from disk by name, or assembled from known values with no
 * disk access. Existence is derived rather than queried: a successful Length read means the file
 * exists, and in the value-based constructor a size of -1 marks a missing file.
 */
using System.IO;
using System.Security.AccessControl;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace IBusinessLogic.Entities.FileSystem
{
    public class FileInformation : FileSystemInformation, IFileInformation
    {
        public string Extension { get; }

        public long Size { get; }

        public bool Exists { get; }

        public FileSecurity Security { get; }

        public string FullName => FullPath;

        public string FileName => Name;

        public FileInformation( LongPath.FileInfo info, FileSecurity security ) : base( info )
        {
            Extension = info.Extension;

            // If Length throws, Exists is false and Size stays 0.
            try
            {
                Size = info.Length;

                Exists = true;
            }
            catch
            {
                Exists = false;
            }

            Security = security;
        }

        public FileInformation( string fileName ) : base( new LongPath.FileInfo( fileName ) )
        {
            var fileInfo = new LongPath.FileInfo( fileName );

            Extension = fileInfo.Extension;

            try
            {
                Size = fileInfo.Length;

                Exists = true;
            }
            catch
            {
                Exists = false;
            }

            try
            {
                // Only the Access section is requested; on any failure Security stays null.
                Security = fileInfo.GetAccessControl( AccessControlSections.Access );
            }
            catch
            {
                // No security for this file.
            }
        }

        /// <summary>
        /// Timestamps stay at their defaults here; for example size 0 gives Exists true and size -1
        /// gives false.
        /// </summary>
        public FileInformation( string fileName, long size, FileAttributes attributes ) : base( fileName )
        {
            Extension  = Path.GetExtension( fileName );
            Size       = size;
            Exists     = size > -1;
            Attributes = attributes;
        }
    }
}
