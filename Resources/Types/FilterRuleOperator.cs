using System.ComponentModel;

namespace Resources.Types
{
    /// <summary>
    /// How a filter rule joins the rule linked to it; the default means no link. The description
    /// is the rule's JSON text.
    /// </summary>
    public enum FilterRuleOperator
    {
        None,
        [Description("and")]
        And,
        [Description("or")]
        Or
    }
}
