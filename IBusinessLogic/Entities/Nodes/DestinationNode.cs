/*
 * Builds a read-only snapshot of a Node for a destination list, adding the list index the caller
 * gives. Its path and label come from the node's first path. If the node has no paths, or that
 * path's file name comes out empty, it falls back to the bucket's optional path or the storage
 * name, and to the node's standard label. Reserved bytes are read and written straight through to
 * the shared storage object. ShowInExplorer opens either Windows Explorer or the storage browser,
 * depending on the storage kind.
 */
using FenleNex.Win.SharedDependencies.StorageBrowserComponent;
using FenleNex.Win.SharedDependencies.StorageBrowserDialog;

using System;
using System.Diagnostics;
using System.Reflection;

using Utilities.FileSystem;
using Utilities.UserInterface;

namespace IBusinessLogic.Entities.Nodes
{
    public class DestinationNode
    {
        public Storage.IStorage Storage { get; }

        public string DisplayLabel { get; }
        public string CalculatedLabel { get; }
        public Guid Identifier { get; }
        public string Path { get; }
        public int Index { get; }
        public IBusinessLogic.Entities.Node.CustomDateTime CreationTime { get; }

        public DestinationNode(Node node, int index)
        {
            Index = index;

            // Storage is read before the path and label steps because the fallback branch reads
            // its Name and, for buckets, its OptionalPath.
            Storage = node.Storage ?? throw new ArgumentNullException("Node is null");
            CreationTime = node.LocationSet;
            Identifier = node.Identifier;
            DisplayLabel = node.DisplayLabel;

            if (node.Paths?.Length > 0)
            {
                Path = node.Paths[0];
                CalculatedLabel = LongPath.Path.GetFileName(node.Paths[0]);
            }
            // This also runs after a first path was found, when that path gives an empty file
            // name. In that case it overwrites both Path and CalculatedLabel.
            if (node.Paths == null || node.Paths.Length == 0 || CalculatedLabel == string.Empty)
            {
                if (node.Storage is Storage.Bucket bucket && !String.IsNullOrEmpty(bucket.OptionalPath))
                    Path = bucket.OptionalPath;
                else
                    Path = node.Storage.Name;

                CalculatedLabel = node.StandardLabel;
            }
        }

        public long ReservedNumberOfBytesOnTheStorage
        {
            get
            {
                return Storage.ReservedNumberOfBytes;
            }
            set
            {
                Storage.ReservedNumberOfBytes = value;
            }
        }

        /// <summary>
        /// For a drive, it selects Path in Explorer if Path exists, otherwise it opens Explorer on
        /// the storage name. For a bucket, it browses the bucket's index root in directory view,
        /// titled with the storage name.
        /// </summary>
        public void ShowInExplorer()
        {
            if (Storage is Storage.Drive)
            {
                if (FileFolderHelper.FileOrFolderExists(Path))
                    FileFolderHelper.ShowFileOrFolderInExplorer(Path);
                else
                    System.Diagnostics.Process.Start("Explorer.exe", Storage.Name);
            }
            else if (Storage is Storage.Bucket)
            {
                StorageBrowserDialog.ShowDialog((Storage as Storage.Bucket).IndexRoot, FenleNex.Win.SharedDependencies.StorageBrowserComponent.Constants.ViewMode.Directory
                                                    , Storage.Name, IconHelper.GetIconForFile(Assembly.GetEntryAssembly().Location));
            }
        }
    }
}
