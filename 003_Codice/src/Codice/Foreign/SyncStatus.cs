/*
 * Status values: Nothing is zero, the default, followed by direction, blocking and progress
 * states.
 */
namespace Codice.Foreign
{
    public enum SyncStatus
    {
        Nothing,
        Pull,
        Push,
        PullAndPush,
        Conflict,
        MultipleHeads,
        TagBranch,
        RemoteDeleted,
        ExcludedBranch,
        Failed,
        Initializing,
        DataTransfer,
        InProgress
    }
}
