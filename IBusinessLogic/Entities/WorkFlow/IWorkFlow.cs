/*
 * A workflow exposes only the hash type it uses.
 */
using Resources.Types;

namespace IBusinessLogic.Entities.WorkFlow
{
    public interface IWorkFlow
    {
        HashTypeEnum HashType { get; }
    }
}
