/*
 * Index node for an S3 prefix that loads its children lazily. The first read of Files or
 * Directories calls the IS3Client, which lists one level and returns S3Directory and S3File nodes
 * parented to this one. One call fills both lists, so reading either list caches the other, and
 * later reads don't go back to the bucket.
 */
using System.Collections.Generic;
using FenleNex.Win.SharedDependencies.S3Controller.Client;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing;

namespace FenleNex.Win.SharedDependencies.S3Controller.Indexing
{
    public class S3Directory : IIndexDirectory
    {
        private readonly IS3Client _s3Client;

        private IList<IIndexFile> _files;
        private IList<IIndexDirectory> _directories;

        public IDirectoryInformation DirectoryInformation { get; set; }

        public IList<IIndexFile> Files
        {
            get
            {
                // With S3Client, a failed listing returns empty, non-null lists; those lists are
                // cached, so the failure is not retried on later reads.
                if(_files == null)
                {
                    LoadContents();
                }

                return _files;
            }
        }

        public IList<IIndexDirectory> Directories
        {
            get
            {
                if(_directories == null)
                {
                    LoadContents();
                }

                return _directories;
            }
        }

        public string Name { get; set; }

        public string FullPath { get; set; }

        public string RelativePath { get; set; }

        public string GetPath()
        {
            return this.FullPath;
        }

        public IIndexDirectory Parent { get; set; }

        public S3Directory(string path, IIndexDirectory parent, IS3Client s3Client)
        {
            this.FullPath = path;
            // Name is the path relative to the parent: for parent "docs" and path "docs\reports",
            // Substring(5, 12 - 4 - 1 = 7) gives "reports". Without a parent, or when the parent's
            // path is empty, Name is the full path.
            this.Name = parent == null || string.IsNullOrEmpty(parent.FullPath)
                ? this.FullPath
                : this.FullPath.Substring(
                    parent.FullPath.Length + 1,
                    this.FullPath.Length - parent.FullPath.Length - 1);
            this._s3Client = s3Client;
        }

        private void LoadContents()
        {
            var contents = this._s3Client.GetS3DirectoryContent(this);

            _directories = contents.Item1;
            _files = contents.Item2;
        }

    }
}
