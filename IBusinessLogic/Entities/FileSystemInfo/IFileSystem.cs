/*
 * Declares the file-system queries and operations that storage types build on: listing a
 * directory, looking up file and directory information, checking whether paths exist and what type
 * they are, counting items, finding a common path and copying a file.
 */
using System.IO;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace IBusinessLogic.Entities.FileSystemInfo
{
    public interface IFileSystem
    {
        /// <summary>
        /// Reports success as the bool and passes a message back through errorMessage. Every array
        /// and the message are out parameters, so each is assigned on return whatever the result.
        /// </summary>
        bool GetItemsFromDirectory(string directory, out string[] files, out string[] directories,
            out string[] invalidFiles, out string[] invalidDirectories, out string errorMessage,
            bool sortDirectories = false, string searchPattern = null);

        IFileInformation GetFileInformation(string path);
        IDirectoryInformation GetDirectoryInformation(string path);

        FileAttributes GetAttributes(string path);
        string GetDirectoryName(string path);
        bool DirectoryExists(string path);
        bool FileOrFolderExists(string path);
        bool CreateFolderIfNotExists(string path);
        bool FileExists(IFileInformation fileInformation, bool renameWithoutOriginalFileName, ref string fileName);

        bool ContainsFiles(string[] paths);
        bool ContainsFiles(string[] paths, out int fileCount);

        bool ContainsFolders(string[] paths);
        bool ContainsFolders(string[] paths, out int folderCount);

        bool IsFile(string path);
        bool IsFolder(string path);

        int GetItemCountFromPath(string path, string searchPattern = null);

        string GetCommonPath(string[] paths);

        bool CopyFile(string source, string destination);
    }
}
