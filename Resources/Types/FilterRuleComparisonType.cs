using System.ComponentModel;

namespace Resources.Types
{
    /// <summary>
    /// How a filter rule compares; the default means none. The description is the rule's JSON
    /// text. Include and Exclude are the extension rule's Is and IsNot, and DOES_NOT_END_WITH, the
    /// name the transfer job gives its rule that leaves .mhl files out, is IsNot too.
    /// </summary>
    public enum FilterRuleComparisonType
    {
        None,
        [Description("is")]
        Is,
        [Description("is not")]
        IsNot,
        [Description("starts with")]
        StartsWith,
        [Description("does not start with")]
        NotStartsWith,
        [Description("ends with")]
        EndsWith,
        [Description("does not end with")]
        NotEndsWith,
        [Description("contains")]
        Contains,
        [Description("does not contain")]
        DoesNotContain,
        [Description("is true")]
        IsTrue,
        [Description("is false")]
        IsFalse,
        [Description("is")]
        Include = Is,
        [Description("is not")]
        Exclude = IsNot,
        [Description("is not")]
        DOES_NOT_END_WITH = IsNot
    }
}
