namespace BrateNix.Setting
{
    /// <summary>
    /// Another place to look for updates; nothing in the tree reads or writes it.
    /// </summary>
    class AlternativeUpdateLocation : SpecificSettingBase { }
}
