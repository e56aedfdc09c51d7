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
        FAILED
    }
}
