/*
 * Empty event arguments for job deletion; nothing is added beyond JobExecutionEventArgs.
 */
namespace IBusinessLogic.Entities.Job
{
    public class JobDeletionEventArgs : JobExecutionEventArgs
    {
    }
}
