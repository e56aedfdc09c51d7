namespace Resources.Types
{
    /// <summary>
    /// What the engine is busy with.
    /// </summary>
    public enum EngineState
    {
        Idle,
        Transfer,
        Verify,
        Repair
    }
}
