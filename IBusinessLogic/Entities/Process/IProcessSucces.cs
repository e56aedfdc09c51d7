namespace IBusinessLogic.Entities.Process
{
    /// <summary>
    /// A process result that succeeded.
    /// </summary>
    public interface IProcessSucces : IProcessResult
    {
    }
}
