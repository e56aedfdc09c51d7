namespace BrateNix.Setting
{
    /// <summary>
    /// Media engine options; nothing in the tree reads or writes it.
    /// </summary>
    class MediaEngine : SpecificSettingBase { }
}
