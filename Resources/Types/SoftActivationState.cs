namespace Resources.Types
{
    /// <summary>
    /// Whether this machine's activation is in use or was given up by the user.
    /// </summary>
    public enum SoftActivationState
    {
        Activated,
        UserDeactivated
    }
}
