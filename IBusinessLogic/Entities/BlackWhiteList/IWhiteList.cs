namespace IBusinessLogic.Entities.BlackWhiteList
{
    /// <summary>
    /// A rule that lets only matching items in.
    /// </summary>
    public interface IWhiteList : IBlackWhiteList
    {
    }
}
