namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.Constants
{
    public static class StorageBrowserItemConstants
    {
        /// <summary>
        /// The name of a folder made in the browser; a number follows when the name is taken.
        /// </summary>
        public const string NewFolderName = "New folder";
    }
}
