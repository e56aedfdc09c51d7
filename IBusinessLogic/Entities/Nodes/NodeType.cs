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
        MIXEDCOLLECTION,
        // The names the engine uses: a whole storage (a source) and a single folder (a project).
        Source = ROOT,
        Project = FOLDER
    }
}
