/*
 * Kinds of branch history entry: creation, merge from, merge to, rebase from.
 */
namespace Codice.Client.BaseCommands
{
    public enum BranchHistoryEntryType
    {
        Creation,
        MergeFrom,
        MergeTo,
        RebaseFrom
    }
}
