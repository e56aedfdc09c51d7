namespace IBusinessLogic.Entities.TransferStartFailureInformation
{
    /// <summary>
    /// Reasons that stop a transfer from starting.
    /// </summary>
    public enum BlockingType
    {
        NOTHING_TO_TRANSFER,
        SOURCE_NOT_AVAILABLE,
        DESTINATION_NOT_AVAILABLE,
        WRITEPROTECTED,
        // The names the engine and CanNotStartTransferInformation use for the same reasons.
        SOURCE_EMPTY = NOTHING_TO_TRANSFER,
        NoFiles = NOTHING_TO_TRANSFER,
        SourceFolderProblem = SOURCE_NOT_AVAILABLE
    }
}
