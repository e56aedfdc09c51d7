/*
 * Describes a directory as FileSystemInformation plus its access-control security. It can be built
 * from a LongPath file info, by copying another directory description under a new path, or by
 * reading a path from disk. Security is null whenever the access-control read fails.
 */
using System.IO;
using System.Security.AccessControl;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace IBusinessLogic.Entities.FileSystem
{
    public class DirectoryInformation : FileSystemInformation, IDirectoryInformation
    {
        public string Path { get; }

        public DirectorySecurity Security { get; }

        public DirectoryInformation( LongPath.FileInfo info, DirectorySecurity security ) : base( info )
        {
            Security = security;

            // When the info has no parent Directory, the ReadOnly, System and Hidden flags read by
            // the base constructor are cleared, so Hidden reads false for it.
            if ( info.Directory == null )
            {
                Attributes &= ~FileAttributes.ReadOnly;
                Attributes &= ~FileAttributes.System;
                Attributes &= ~FileAttributes.Hidden;
            }
        }

        /// <summary>
        /// base(path) sets only FullPath and Name, so the remaining values are copied from the
        /// source without touching the disk.
        /// </summary>
        public DirectoryInformation( IDirectoryInformation directoryInformation, string path ) : base( path )
        {
            LastAccessTimeUtc = directoryInformation.LastAccessTimeUtc;
            CreationTimeUtc   = directoryInformation.CreationTimeUtc;
            LastWriteTimeUtc  = directoryInformation.LastWriteTimeUtc;
            Attributes        = directoryInformation.Attributes;
            Security          = directoryInformation.Security;
        }

        public DirectoryInformation( string path ) : base( new LongPath.FileInfo( path ) )
        {
            try
            {
                Security = LongPath.Directory.GetAccessControl( path );
            }
            catch
            {
                // No security for this directory.
            }
        }
    }
}
