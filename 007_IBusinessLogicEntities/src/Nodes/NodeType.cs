namespace IBusinessLogic.Entities.Nodes
{
    /// <summary>
    /// The COLLECTION values hold several paths: only files, only folders, or both mixed.
    /// </summary>
    public enum NodeType
    {
        ROOT,
        FILE,
        FOLDER,
        FILECOLLECTION,
        FOLDERCOLLECTION,
        MIXEDCOLLECTION
    }
}
