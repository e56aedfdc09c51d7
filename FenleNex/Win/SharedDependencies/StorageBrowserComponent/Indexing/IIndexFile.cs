namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing
{
    /// <summary>
    /// A file in the browser tree.
    /// </summary>
    public interface IIndexFile
    {
    }
}
