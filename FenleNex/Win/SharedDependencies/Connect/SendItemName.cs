namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// The kinds of Connect call, one send list each.
    /// </summary>
    public enum SendItemName
    {
        CreateClient,
        UpdateClient,
        DeleteSubscribers,
        DeletePincodes,
        PinCode,
        TransferGroup,
        TransferUpdateEndState,
        TransferUpdate,
        DestroyClient
    }
}
