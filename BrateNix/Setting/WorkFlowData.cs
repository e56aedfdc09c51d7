namespace BrateNix.Setting
{
    /// <summary>
    /// Workflow data; nothing in the tree reads or writes it.
    /// </summary>
    class WorkFlowData : SpecificSettingBase { }
}
