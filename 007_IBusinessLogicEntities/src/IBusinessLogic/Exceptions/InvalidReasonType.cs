namespace IBusinessLogic.Exceptions
{
    /// <summary>
    /// Reasons a chosen path is rejected.
    /// </summary>
    public enum InvalidReasonType
    {
        UNKNOWN,
        FILE_AS_DESTINATION,
        PATH_DOES_NOT_EXIST,
        PATHS_ON_DIFFERENT_DRIVES,
        DRIVE_DOES_NOT_EXIST,
        DRIVE_IS_WRITE_PROTECTED,
        S3_AS_SOURCE
    }
}
