/*
 * How changesets are colored: not at all, by user, or by replication source.
 */
namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    public enum ChangesetColorMode
    {
        None,
        ByUser,
        ByReplicationSource
    }
}
