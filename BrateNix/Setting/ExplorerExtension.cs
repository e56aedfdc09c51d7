namespace BrateNix.Setting
{
    /// <summary>
    /// Explorer extension options; nothing in the tree reads or writes it through this setting.
    /// </summary>
    class ExplorerExtension : SpecificSettingBase { }
}
