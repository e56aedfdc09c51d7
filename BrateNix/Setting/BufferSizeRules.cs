namespace BrateNix.Setting
{
    /// <summary>
    /// Buffer size rules; nothing in the tree reads or writes it.
    /// </summary>
    class BufferSizeRules : SpecificSettingBase { }
}
