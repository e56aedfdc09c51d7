namespace FenleNex.Win.SharedDependencies.MHL.Interfaces
{
    /// <summary>
    /// Reports reading of ASC MHL manifests: the manifest just read (null when finished), the files
    /// known so far and its error, if any.
    /// </summary>
    public delegate void MhlProgressChangedEventHandler(object sender, int totalManifests, string manifest, int fileCount, string error, bool finished);
}
