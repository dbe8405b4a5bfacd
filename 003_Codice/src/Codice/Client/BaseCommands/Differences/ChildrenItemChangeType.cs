namespace Codice.Client.BaseCommands.Differences
{
    /// <summary>
    /// How a child of a directory differs between two revisions of that directory.
    /// </summary>
    public enum ChildrenItemChangeType
    {
        NoChange,
        Added,
        Removed,
        Renamed,
        ModifiedFilePerm,
        ModifiedRevisionId,
        ModifiedXlinkTarget
    }
}
