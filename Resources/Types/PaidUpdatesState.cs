namespace Resources.Types
{
    /// <summary>
    /// How the licence's paid-updates period stands towards the running version.
    /// </summary>
    public enum PaidUpdatesState
    {
        Valid,
        NecessaryUpdateAvailable,
        NewProductAvailable,
        UpdatesPeriodInvalidatesVersion,
        UpdatesPeriodOutdatedVersionAllowed,
        UpdatesPeriodIncompatibleVersion,
        RequiresHedgeLicenseMigration
    }
}
