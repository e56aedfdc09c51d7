namespace IBusinessLogic.Entities.Process
{
    /// <summary>
    /// What one processor thread reports for one process (a file's read, write or hash).
    /// </summary>
    public interface IThreadProcessResult
    {
    }
}
