namespace Codice.Client.BaseCommands
{
    public enum BranchHistoryEntryType
    {
        Creation,
        CreationPoint,
        MergeFrom,
        MergeTo,
        RebaseFrom
    }
}
