namespace BrateNix.Setting
{
    /// <summary>
    /// Scratch options; nothing in the tree reads or writes it.
    /// </summary>
    class Scratch : SpecificSettingBase { }
}
