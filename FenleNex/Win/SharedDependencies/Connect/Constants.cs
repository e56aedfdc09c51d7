namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// Values sent to Connect.
    /// </summary>
    public static class Constants
    {
        public const string WINDOWS = "windows";
    }
}
