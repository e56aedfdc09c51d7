namespace IBusinessLogic.Entities.Nodes
{
    /// <summary>
    /// The final outcome to report for a node. NONE means nothing is reported yet.
    /// </summary>
    public enum NodeNotifyingState
    {
        NONE,
        COMPLETED,
        WARNINGS,
        FAILED,
        // The names the transfer uses.
        SUCCESS = COMPLETED,
        FAILURE = FAILED
    }
}
