/*
 * Index entry for one S3 object whose metadata is fetched on demand. The first read of
 * FileInformation, or of Size, which reads through it, asks the IS3Client for the object's
 * metadata and caches it. A caller can preset the metadata through the setter to skip that
 * request. Name is derived from FullPath relative to the parent, as in S3Directory.
 */
using System;
using System.IO;
using FenleNex.Win.SharedDependencies.S3Controller.Client;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing;

namespace FenleNex.Win.SharedDependencies.S3Controller.Indexing
{
    public class S3File : IIndexFile
    {
        private IS3Client _s3Client;

        private IFileInformation _fileInformation;

        public string Name { get; set; }

        public string FullPath { get; set; }

        public string RelativePath { get; set; }

        public long? Size
        {
            get => this.FileInformation?.Size;
            // Size can only be read; any assignment throws NotSupportedException, so change it
            // through FileInformation.
            set => throw new NotSupportedException();
        }

        public DateTime CreationDate { get; private set; }

        public DateTime ModificationDate { get; private set; }

        public FileAttributes Attributes { get; private set; }

        public IFileInformation FileInformation
        {
            get
            {
                // A null result, which S3Client returns on any failure, is not cached, so every
                // later read sends the request again and Size stays null.
                if(_fileInformation == null)
                {
                    _fileInformation = _s3Client.GetFileInformation(this.FullPath);
                }

                return _fileInformation;
            }
            set
            {
                _fileInformation = value;
            }
        }

        public IIndexDirectory Parent { get; set; }

        public S3File(string path, IIndexDirectory parent, IS3Client s3Client)
        {
            this.FullPath = path;
            this.Name = parent == null || string.IsNullOrEmpty(parent.FullPath)
                ? this.FullPath
                : this.FullPath.Substring(
                    parent.FullPath.Length + 1,
                    this.FullPath.Length - parent.FullPath.Length - 1);
            _s3Client = s3Client;
        }

        public string GetPath()
        {
            return this.FullPath;
        }
    }
}
