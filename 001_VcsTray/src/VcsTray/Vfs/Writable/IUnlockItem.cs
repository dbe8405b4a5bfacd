/*
 * Unlocks one item by repository, cm path, item id and branch, or a list of per-mount candidates
 * in one call.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace VcsTray.Vfs.Writable
{
    internal interface IUnlockItem
    {
        void UnlockItem(
            Guid wkId, RepositorySpec repSpec, string repCmPath, long itemId,
            BranchInfo currentBranch);

        void UnlockItems(Guid wkId, List<MountUnlockCandidates> candidates);
    }
}
