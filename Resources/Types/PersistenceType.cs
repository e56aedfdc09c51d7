namespace Resources.Types
{
    /// <summary>
    /// How long a review field keeps its value. Default, NotPersistent, Persistent (and user, constant, PROFILE) are the names other files use for the same three.
    /// </summary>
    public enum PersistenceType
    {
        NONE,
        PROFILE,
        constant,
        Default = NONE,
        user = NONE,
        NotPersistent = PROFILE,
        Persistent = constant
    }
}
