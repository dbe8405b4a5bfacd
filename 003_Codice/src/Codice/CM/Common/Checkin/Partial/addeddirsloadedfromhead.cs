using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    /// <summary>
    /// Per mount point, the locally added directories that reuse a directory from head during a
    /// partial check-in.
    /// </summary>
    public class AddedDirsLoadedFromHead
    {
        /// <summary>
        /// Returns whether there is information stored for loaded directories to be filled with revision
        /// info from head even for those directories that are involved in some shelf
        /// </summary>
        /// <remarks>The content of the list does not mean that all those directories are already filled
        /// with revision info from head. It means that loading them from head is required</remarks>
        public bool IsEmpty()
        {
            // Mounts may have entries with no directories left, so an empty dictionary is not the
            // only empty case.
            if (mAddedDirsLoadedFromHeadByMountId.Count == 0)
                return true;

            foreach (MountAddedDirsLoadedFromHead dirsLoadedFromHead in
                mAddedDirsLoadedFromHeadByMountId.Values)
            {
                if (!dirsLoadedFromHead.IsEmpty)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Creates and registers an empty entry on first access, so callers never receive null.
        /// </summary>
        public MountAddedDirsLoadedFromHead GetMountAddedDirsLoadedFromHead(
            MountPointId mountId)
        {
            MountAddedDirsLoadedFromHead dirsLoadedFromHead;
            if (!mAddedDirsLoadedFromHeadByMountId.TryGetValue(mountId, out dirsLoadedFromHead))
            {
                dirsLoadedFromHead = new MountAddedDirsLoadedFromHead();
                mAddedDirsLoadedFromHeadByMountId.Add(mountId, dirsLoadedFromHead);
            }

            return dirsLoadedFromHead;
        }

        public void RemoveMountAddedDirsLoadedFromHead(
            MountPointId mountId)
        {
            mAddedDirsLoadedFromHeadByMountId.Remove(mountId);
        }

        /// <summary>
        /// Mounts whose entries became empty are left out.
        /// </summary>
        public List<MountPointId> GetMountPointsWithAddedDirsLoadedFromHead()
        {
            List<MountPointId> result = new List<MountPointId>();
            foreach (KeyValuePair<MountPointId, MountAddedDirsLoadedFromHead> pair
                in mAddedDirsLoadedFromHeadByMountId)
            {
                if (pair.Value.IsEmpty)
                    continue;

                result.Add(pair.Key);
            }

            return result;
        }

        Dictionary<MountPointId, MountAddedDirsLoadedFromHead> mAddedDirsLoadedFromHeadByMountId
            = new Dictionary<MountPointId, MountAddedDirsLoadedFromHead>();
    }

    public class MountAddedDirsLoadedFromHead : HeadNodeCachedFinder.IReusedLocalAddedItemIdTranslator
    {
        public bool IsEmpty
        {
            get { return mLoadedHeadDirByAddedItemId.Count == 0; }
        }

        public void AddLoadedDirectoryFromHead(
            long addedItemId, TreeNode headNode)
        {
            // Dictionary.Add throws if the same added item id is registered twice.
            mLoadedHeadDirByAddedItemId.Add(addedItemId, headNode);
        }

        /// <summary>
        /// Points each added directory at the head revision it reuses, preferring any revision or
        /// protection already in the result.
        /// </summary>
        public void UpdateResultFinderWithReusedItems(IResultFinder resultFinder)
        {
            foreach (KeyValuePair<long, TreeNode> pair in mLoadedHeadDirByAddedItemId)
            {
                long addedItemId = pair.Key;
                long headItemId = pair.Value.RevInfo.ItemId;

                RevisionInfo currentBranchRev;
                // If a head node is already modified in the current pending change H' the modified node must be
                // used instead of the node from head H
                if (!resultFinder.TryGetResultRevision(headItemId, out currentBranchRev))
                    currentBranchRev = pair.Value.RevInfo;

                int currentFsProtection;
                // If a head node is already modified in the current pending change H' the modified node must be
                // used instead of the node from head H
                if (!resultFinder.TryGetResultFsProtection(headItemId, out currentFsProtection))
                    currentFsProtection = pair.Value.ItemFSProtection;

                // If we already added the head directory to stored tree(adding it from H and not from H'), there's no need to re-add it
                if (!resultFinder.ContainsRevisionForItem(addedItemId))
                    resultFinder.UpdateResultRevision(addedItemId, currentBranchRev);

                // Existing protection for the added item is kept, not overwritten.
                if (resultFinder.ContainsFsProtectionForItem(addedItemId))
                    continue;

                resultFinder.UpdateResultFsProtection(addedItemId, currentFsProtection);
            }
        }

        internal HashSet<long> GetReusedHeadItemIds()
        {
            return new HashSet<long>(
                mLoadedHeadDirByAddedItemId.Values.Select(dir => dir.RevInfo.ItemId));
        }

        bool HeadNodeCachedFinder.IReusedLocalAddedItemIdTranslator.TryGetReusedHeadItemId(
            long localAddedId, out long headItemId)
        {
            TreeNode dirToReuse;
            if (mLoadedHeadDirByAddedItemId.TryGetValue(localAddedId, out dirToReuse))
            {
                headItemId = dirToReuse.RevInfo.ItemId;
                return true;
            }

            // -1 is returned with false when the local id reuses no head directory.
            headItemId = -1L;
            return false;
        }

        private Dictionary<long, TreeNode> mLoadedHeadDirByAddedItemId =
            new Dictionary<long, TreeNode>();
    }
}
