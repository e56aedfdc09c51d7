/*
 * Copies the index, relative path and directory information of a ProcessFolder into a lighter
 * IProcess item without the folder's process counter.
 */
#region

using IBusinessLogic.Entities.Process;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

#endregion

namespace ExecutionLogic.Process
{
    public class ProcessFilteredFolder : IProcess
    {
        public ProcessFilteredFolder(ProcessFolder processFolder)
        {
            Index = processFolder.Index;
            RelativePath = processFolder.RelativePath;
            DirectoryInformation = processFolder.DirectoryInformation;
        }

        public long Index { get; }
        public string RelativePath { get; }
        /// <summary>
        /// The setter is private and unused after the constructor, so the value stays the one taken
        /// from the folder.
        /// </summary>
        public IDirectoryInformation DirectoryInformation { get; private set; }
    }
}
