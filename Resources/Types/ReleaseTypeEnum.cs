namespace Resources.Types
{
    /// <summary>
    /// The release channel. DEVELOP, STAGING and PRODUCTION (and V, the plain release) are the same channels as Alpha, Beta and Dist.
    /// </summary>
    public enum ReleaseTypeEnum
    {
        Alpha,
        Beta,
        Dist,
        DEVELOP = Alpha,
        STAGING = Beta,
        PRODUCTION = Dist,
        V = Dist
    }
}
