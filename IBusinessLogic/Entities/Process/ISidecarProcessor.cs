/*
 * Creates a sidecar from a single process result.
 */
namespace IBusinessLogic.Entities.Process
{
    public interface ISidecarProcessor
    {
        void CreateSidecar(IProcessResult result);
    }
}
