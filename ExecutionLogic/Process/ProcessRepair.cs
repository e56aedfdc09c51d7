/*
 * Builds a ProcessFile for a single file to repair, using the default name and source-name
 * variables as patterns, no file counter, no flattening and no sorting into folders.
 */
#region

using System;
using BrateNix;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

#endregion

namespace ExecutionLogic.Process
{
    public class ProcessRepair : ProcessFile
    {
        public bool UseTempFile;

        /// <summary>
        /// The file is passed as its own root, so for a path with no trailing backslash
        /// RelativePath comes out empty.
        /// </summary>
        public ProcessRepair(int index, string file, bool useTempFile, Func<string, IFileInformation> getFileInformation) :
            base(index, file, file, SettingProvider.Instance.VAR_FILENAME, SettingProvider.Instance.VAR_SOURCENAME, -1,
                false, false, getFileInformation)

        {
            UseTempFile = useTempFile;
        }
    }
}
