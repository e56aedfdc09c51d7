namespace Resources.Types
{
    /// <summary>
    /// Where the licence stands; the licence provider's states Suspended and Failed are among them.
    /// </summary>
    public enum LicenseState
    {
        NONE,
        TRIAL,
        TRIAL_PRO,
        TRIAL_INACTIVE,
        LICENSE_KEY,
        UPDATE,
        EXPIRED,
        DEACTIVATED,
        Suspended,
        Failed
    }
}
