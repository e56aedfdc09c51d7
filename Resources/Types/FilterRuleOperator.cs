namespace Resources.Types
{
    /// <summary>
    /// How a filter rule joins the rule linked to it; the default means no link.
    /// </summary>
    public enum FilterRuleOperator
    {
        None,
        And,
        Or
    }
}
