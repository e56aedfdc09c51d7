namespace IBusinessLogic.Entities.Process
{
    /// <summary>
    /// A process result that failed; Message says why.
    /// </summary>
    public interface IProcessFailure : IProcessResult
    {
    }
}
