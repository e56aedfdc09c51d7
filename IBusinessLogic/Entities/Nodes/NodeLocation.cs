namespace IBusinessLogic.Entities.Nodes
{
    /// <summary>
    /// Says which side of the plan a node sits on.
    /// </summary>
    public enum NodeLocation
    {
        UNUSED,
        SOURCES,
        DESTINATIONS,
        // The names the engine uses.
        Unused = UNUSED,
        Source = SOURCES,
        Destination = DESTINATIONS
    }
}
