namespace IBusinessLogic.Entities.Nodes
{
    /// <summary>
    /// Says which side of the plan a node sits on.
    /// </summary>
    public enum NodeLocation
    {
        UNUSED,
        SOURCES,
        DESTINATIONS
    }
}
