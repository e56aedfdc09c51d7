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
        WRITEPROTECTED
    }
}
