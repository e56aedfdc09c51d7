/*
 * Exposes the single read-only string Value held by a list entry.
 */
namespace IBusinessLogic.Entities.BlackWhiteList
{
    public interface IBlackWhiteList
    {
        string Value { get; }
    }
}
