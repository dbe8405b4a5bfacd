/*
 * Caches the workspace main branch id together with the stamp of the workspace selector, taken
 * when the id is set. A read returns the id only while the selector stamp is unchanged. Otherwise
 * the entry is cleared, and the caller has to look the id up again and store it with
 * SetWorkspaceMainBranchId. One lock guards the id and the stamp together.
 */
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.CM.WorkspaceServer.BranchExpansion
{
    internal class WorkspaceMainBranchIdCache
    {
        internal WorkspaceMainBranchIdCache(WorkspaceInfo wkInfo)
        {
            mWkInfo = wkInfo;
        }

        internal bool TryGetWorkspaceMainBranchId(out long brId)
        {
            lock (mSyncLock) {
                brId = mWkMainBrId;

                if (mWkMainBrId == NO_ID)
                    return false;

                if (IsUpToDate())
                    return true;

                // The selector changed after the id was stored, so the entry is dropped and brId
                // is reported as -1.
                brId = NO_ID;
                mWkMainBrId = NO_ID;
                return false;
            }
        }

        internal void SetWorkspaceMainBranchId(long brId)
        {
            lock (mSyncLock) {
                mWkMainBrId = brId;
                mSelectorStamp = WorkspaceDataStore.Get().GetWorkspaceSelectorStamp(mWkInfo);
            }
        }

        bool IsUpToDate()
        {
            if (mSelectorStamp == null)
                return false;

            FileStamp currentSelectorFileStamp =
                WorkspaceDataStore.Get().GetWorkspaceSelectorStamp(mWkInfo);

            return mSelectorStamp.Equals(currentSelectorFileStamp);
        }

        WorkspaceInfo mWkInfo;

        object mSyncLock = new object();
        long mWkMainBrId = NO_ID;
        FileStamp mSelectorStamp = null;

        const long NO_ID = -1;
    }
}
