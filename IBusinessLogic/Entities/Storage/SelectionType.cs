/*
 * Two selection kinds: a single folder or a collection.
 */
namespace IBusinessLogic.Entities.Storage
{
    public enum SelectionType
    {
        SINGLEFOLDER,
        COLLECTION
    }
}
