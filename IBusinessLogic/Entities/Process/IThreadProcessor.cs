/*
 * A unit of work with a name and a result index, run by Execute.
 */
namespace IBusinessLogic.Entities.Process
{
    public interface IThreadProcessor
    {
        int ResultIndex { get; }
        string Name { get; }

        void Execute();
    }
}
