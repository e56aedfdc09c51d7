/*
 * Holds the name, full path, timestamps and attributes shared by file and directory descriptions,
 * filled either from a LongPath file info or from a bare path string. Derived classes add
 * type-specific data and may overwrite the settable members afterwards.
 */
using System;
using System.IO;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace IBusinessLogic.Entities.FileSystem
{
    public abstract class FileSystemInformation : IFileSystemInformation
    {
        public string Name { get; }

        public string FullPath { get; }

        public bool Exists { get; set; }

        public DateTime LastAccessTimeUtc { get; set; }

        public DateTime CreationTimeUtc { get; set; }

        public DateTime LastWriteTimeUtc { get; set; }

        public FileAttributes Attributes { get; set; }

        public bool Hidden => ( Attributes & FileAttributes.Hidden ) == FileAttributes.Hidden;

        public FileSystemInformation( LongPath.FileInfo info )
        {
            // A failure partway leaves the later members at their defaults, which is why FullPath
            // and Name are read first.
            try
            {
                FullPath          = info.FullName;
                Name              = info.Name;
                LastAccessTimeUtc = info.LastAccessTimeUtc;
                CreationTimeUtc   = info.CreationTimeUtc;
                LastWriteTimeUtc  = info.LastWriteTimeUtc;
                Attributes        = info.Attributes;
            }
            catch
            {
                // ignored.
            }
        }

        protected FileSystemInformation( string path )
        {
            FullPath = path;
            // For example "C:\Data\a.txt" gives Name "a.txt", while a path ending in a separator
            // gives an empty Name.
            Name     = Path.GetFileName( path );
        }
    }
}
