namespace IBusinessLogic.Entities.Process
{
    //Processes are a specific task a Transfer has to perform execute if needed by the transfer
    public interface IProcess
    {
        /// <summary>
        /// Unique order key, used as the key in ProcessList.
        /// </summary>
        long Index { get; }
    }
}
