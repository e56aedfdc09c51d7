using System.Collections.Generic;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing
{
    /// <summary>
    /// A folder in the browser tree.
    /// </summary>
    public interface IIndexDirectory
    {
        string Name { get; }

        /// <summary>
        /// The folder's path; the children are listed under it.
        /// </summary>
        string FullPath { get; }

        IList<IIndexDirectory> Directories { get; }
    }
}
