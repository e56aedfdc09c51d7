/*
 * Empty base type for job event arguments; it carries no data.
 */
namespace IBusinessLogic.Entities.Job
{
    public class JobExecutionEventArgs
    {
    }
}
