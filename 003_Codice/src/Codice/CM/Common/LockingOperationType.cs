/*
 * None is fixed at 0, and every later member takes the next number in declaration order, so
 * inserting or reordering members renumbers all that follow.
 */
namespace Codice.CM.Common
{
    /// <summary>
    /// Describes the operation origin for a lock
    /// </summary>
    public enum LockingOperationType
    {
        None = 0,
        Add,
        ApplyLocalChanges,
        Checkin,
        Checkout,
        Copy,
        Delete,
        IncomingChanges,
        Merge,
        Move,
        Rebase,
        Revert,
        SetSelector,
        Status,
        Test,
        Undelete,
        Undo,
        Upgrade,
        Update,
        WorkspaceTree,
    }
}
