namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing
{
    /// <summary>
    /// The top folder of the browser tree; it has no parent.
    /// </summary>
    public interface IIndexRoot : IIndexDirectory
    {
    }
}
