/*
 * Removes one item's stored incoming-changes file conflict for a workspace mount after an undo,
 * holding a lock owned by this instance so that calls made through the same object run one at a
 * time; separate instances do not share the lock.
 */
using Codice.Client.BaseCommands.Download;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer.DataStore.IncomingChanges;

namespace Codice.Client.BaseCommands
{
    internal class AfterUncoUncoIncomingChangesFileConflict : IAfterUndoIncomingChangesFileConflict
    {
        void IAfterUndoIncomingChangesFileConflict.RemoveFileConflict(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            long itemId)
        {
            lock (mLock)
            {
                StoreIncomingChanges.FileConflicts.RemoveFileConflict(
                    wkInfo,
                    mountId,
                    itemId);
            }
        }

        object mLock = new object();
    }
}
