namespace Resources.Types
{
    /// <summary>
    /// Why a folder was not copied.
    /// </summary>
    public enum CopyDirectoryFailureReason
    {
        COPYERROR,
        FILTEREDFOLDER,
        NODESTINATIONEXISTANCECHECKER
    }
}
