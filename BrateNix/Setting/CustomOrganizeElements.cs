namespace BrateNix.Setting
{
    /// <summary>
    /// Custom organize elements; nothing in the tree reads or writes it.
    /// </summary>
    class CustomOrganizeElements : SpecificSettingBase { }
}
