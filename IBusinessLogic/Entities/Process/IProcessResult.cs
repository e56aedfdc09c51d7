/*
 * Result of a process: a settable source string and message.
 */
namespace IBusinessLogic.Entities.Process
{
    public interface IProcessResult
    {
        string Source { get; set; }
        string Message { get; set; }
    }
}
