namespace IBusinessLogic.Exceptions
{
    /// <summary>
    /// Reasons a chosen path is rejected. The engine's names stand for the same reasons.
    /// </summary>
    public enum InvalidReasonType
    {
        UNKNOWN,
        FILE_AS_DESTINATION,
        PATH_DOES_NOT_EXIST,
        PATHS_ON_DIFFERENT_DRIVES,
        DRIVE_DOES_NOT_EXIST,
        DRIVE_IS_WRITE_PROTECTED,
        S3_AS_SOURCE,
        FileDestination = FILE_AS_DESTINATION,
        DoesNotExist = PATH_DOES_NOT_EXIST,
        NotSameDriveLetter = PATHS_ON_DIFFERENT_DRIVES,
        DriveDoesNotExist = DRIVE_DOES_NOT_EXIST,
        WriteProtectedDestination = DRIVE_IS_WRITE_PROTECTED,
        S3Source = S3_AS_SOURCE
    }
}
