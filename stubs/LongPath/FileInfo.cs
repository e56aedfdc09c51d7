// Stand-in for the LongPath library (long-path-aware System.IO wrappers), here delegating to
// System.IO. Only the FileInfo and DirectoryInfo members the sources call are provided; each
// wraps the System.IO object for the same path.
using System;
using System.Security.AccessControl;

namespace LongPath
{
    public class FileInfo
    {
        private readonly System.IO.FileInfo m_Info;

        public FileInfo(string fileName)
        {
            m_Info = new System.IO.FileInfo(fileName);
        }

        public string FullName => m_Info.FullName;

        public string Name => m_Info.Name;

        public string Extension => m_Info.Extension;

        /// <summary>
        /// Throws for a missing file, like System.IO.FileInfo.Length.
        /// </summary>
        public long Length => m_Info.Length;

        public DateTime LastAccessTimeUtc => m_Info.LastAccessTimeUtc;

        public DateTime CreationTimeUtc => m_Info.CreationTimeUtc;

        public DateTime LastWriteTimeUtc => m_Info.LastWriteTimeUtc;

        public System.IO.FileAttributes Attributes => m_Info.Attributes;

        /// <summary>
        /// The parent folder, or null for a root.
        /// </summary>
        public DirectoryInfo Directory
        {
            get
            {
                System.IO.DirectoryInfo parent = m_Info.Directory;

                return parent == null ? null : new DirectoryInfo(parent.FullName);
            }
        }

        public FileSecurity GetAccessControl(AccessControlSections includeSections)
        {
            return m_Info.GetAccessControl(includeSections);
        }

        /// <summary>
        /// Copies without overwriting, so an existing destination throws.
        /// </summary>
        public FileInfo CopyTo(string destFileName)
        {
            return new FileInfo(m_Info.CopyTo(destFileName).FullName);
        }
    }

    public class DirectoryInfo
    {
        private readonly System.IO.DirectoryInfo m_Info;

        public DirectoryInfo(string path)
        {
            m_Info = new System.IO.DirectoryInfo(path);
        }

        public string FullName => m_Info.FullName;
    }
}
