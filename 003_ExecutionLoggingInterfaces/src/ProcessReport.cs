namespace ExecutionLogging.Interfaces
{
    /// <summary>
    /// The outcome of one transfer that a report builder writes out.
    /// </summary>
    public class ProcessReport
    {
    }
}
