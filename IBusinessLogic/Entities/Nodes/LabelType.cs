/*
 * Lists three label kinds: STANDARD, AUTO and CUSTOM.
 */
namespace IBusinessLogic.Entities.Nodes
{
    public enum LabelType
    {
        STANDARD,
        AUTO,
        CUSTOM
    }
}
