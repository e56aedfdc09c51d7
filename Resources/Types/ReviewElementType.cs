namespace Resources.Types
{
    /// <summary>
    /// The kind of a review field in a preset. The names of older presets (AutoIncrement, CheckBox, Date, ComboBox) are the same kinds as Count, Boolean, DateTime and Selection.
    /// </summary>
    public enum ReviewElementType
    {
        String,
        Selection,
        Count,
        Boolean,
        DateTime,
        Hidden,
        AutoIncrement = Count,
        CheckBox = Boolean,
        Date = DateTime,
        ComboBox = Selection
    }
}
