namespace IBusinessLogic.Entities.BlackWhiteList
{
    /// <summary>
    /// A rule that leaves matching items out.
    /// </summary>
    public interface IBlackList : IBlackWhiteList
    {
    }
}
