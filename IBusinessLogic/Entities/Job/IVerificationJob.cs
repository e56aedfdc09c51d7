namespace IBusinessLogic.Entities.Job
{
    /// <summary>
    /// Checks a finished transfer's copies against their source hashes.
    /// </summary>
    public interface IVerificationJob : IJob
    {
    }
}
