namespace BrateNix.Setting
{
    /// <summary>
    /// Iconik integration options; nothing in the tree reads or writes it.
    /// </summary>
    class Iconik : SpecificSettingBase { }
}
