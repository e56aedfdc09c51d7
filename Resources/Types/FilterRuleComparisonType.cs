namespace Resources.Types
{
    /// <summary>
    /// How a filter rule compares; the default means none. Include and Exclude are the extension rule's Is and IsNot.
    /// </summary>
    public enum FilterRuleComparisonType
    {
        None,
        Is,
        IsNot,
        StartsWith,
        NotStartsWith,
        EndsWith,
        NotEndsWith,
        Contains,
        DoesNotContain,
        IsTrue,
        IsFalse,
        Include = Is,
        Exclude = IsNot,
        DOES_NOT_END_WITH = NotEndsWith
    }
}
