/*
 * Outcome of a conditional lock: the groups the server accepted, which RevertLocked can undo, and
 * each skipped input path with its reason.
 */
namespace Codice.CM.WorkspaceServer.Lock
{
    using System.Collections.Generic;

    using Codice.CM.Common;

    internal class ConditionalLockResult
    {
        internal List<ItemsLocker.LockInfo> LockedItems =
            new List<ItemsLocker.LockInfo>();
        internal Dictionary<string, CmException> FailedLocksPaths =
            new Dictionary<string, CmException>();
    }
}
