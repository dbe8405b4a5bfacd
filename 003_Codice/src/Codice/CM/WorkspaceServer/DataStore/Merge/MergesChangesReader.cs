/*
 * Reads the pending merge changes recorded for a workspace and keeps only those whose items are
 * loaded in the workspace tree. It either returns them for a mount or attaches them to pending
 * merge links before checkin. Checking loaded state needs a checker built from the internal
 * changes tree under the tree's reader lock. That lock is taken lazily on the first matching entry
 * and released in a finally block. Each stored change is expanded into one MergeChange per change
 * type.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer.Tree;

namespace Codice.CM.WorkspaceServer.DataStore.Merge
{
    public class MergesChangesReader : Codice.Client.Commands.Merge.IMergesChangesReader
    {
        public IList<MergeChange> GetMergeChanges(MountPointId mountId)
        {
            if (mMergesChangesInfo == null || mMergesChangesInfo.Count == 0)
                return new List<MergeChange>(0);

            List<MergeChange> result = new List<MergeChange>();

            ILoadedChecker loadedChecker = null;

            try
            {
                foreach (MergeChangesInfo info in mMergesChangesInfo)
                {
                    if (!info.MountId.Equals(mountId))
                        continue;

                    // The checker, and so the reader lock, is taken only when a matching entry
                    // exists, and at most once per call.
                    if (loadedChecker == null)
                        loadedChecker = AcquireLoadedChecker();

                    FillMergeChangesLoadedInTheWorkspace(
                        mountId, info.MergeChanges.Values, loadedChecker, result);
                }

                return result;
            }
            finally
            {
                ReleaseLoadedChecker(loadedChecker);
            }
        }

        public void FillMergeChanges(
                MountPointId mountId,
                PendingMergeLink[] pendingLinks)
        {
            if (pendingLinks == null || pendingLinks.Length == 0)
                return;

            if (mMergesChangesInfo == null || mMergesChangesInfo.Count == 0)
                return;

            foreach (PendingMergeLink link in pendingLinks)
                FillMergeChanges(mountId, link);
        }

        /// <summary>
        /// If several entries match the same mount and link, the last one's changes are the ones
        /// assigned; with no match, RevisionMerges is left unchanged.
        /// </summary>
        void FillMergeChanges(
            MountPointId mountId, PendingMergeLink link)
        {
            ILoadedChecker loadedChecker = null;

            try
            {
                foreach (MergeChangesInfo info in mMergesChangesInfo)
                {
                    if (!info.MountId.Equals(mountId))
                        continue;

                    if (!info.Merge.Equals(link))
                        continue;

                    if (loadedChecker == null)
                        loadedChecker = AcquireLoadedChecker();

                    link.RevisionMerges = GetMergeChangesToCheckin(
                        mountId, loadedChecker, info.MergeChanges.Values);
                }
            }
            finally
            {
                ReleaseLoadedChecker(loadedChecker);
            }
        }

        internal MergesChangesReader(
            WorkspaceTree wkTree, List<MergeChangesInfo> mergesChangesInfo)
        {
            mWkTree = wkTree;
            mMergesChangesInfo = mergesChangesInfo;
        }

        /// <summary>
        /// Takes the reader lock and keeps it held on success. The lock is released here only when
        /// building the checker throws, because ReleaseLoadedChecker would then never receive a
        /// checker.
        /// </summary>
        protected virtual ILoadedChecker AcquireLoadedChecker()
        {
            mWkTree.AcquireReaderLock();

            try
            {
                return LoadedChangedChecker.Build(
                    mWkTree.UnsafeGetInternalChangesTree(false));
            }
            catch
            {
                mWkTree.ReleaseReaderLock();
                throw;
            }
        }

        /// <summary>
        /// A null checker means the lock was never taken, so there is nothing to release.
        /// </summary>
        protected virtual void ReleaseLoadedChecker(ILoadedChecker loadedChecker)
        {
            if (loadedChecker == null)
                return;

            mWkTree.ReleaseReaderLock();
        }

        MergeChange[] GetMergeChangesToCheckin(
            MountPointId mountId,
            ILoadedChecker loadedChecker,
            ICollection<MergeChange> mergeChanges)
        {
            List<MergeChange> result = new List<MergeChange>();

            foreach (MergeChange change in mergeChanges)
            {
                // Changes whose source revision is -1 are left out of what goes to checkin, while
                // GetMergeChanges still returns them.
                if (change.SourceRevisionId == -1)
                    continue;

                if (!loadedChecker.IsItemLoaded(mountId, change.Item))
                    continue;

                AddMergeChange(change, result);
            }

            return result.ToArray();
        }

        void FillMergeChangesLoadedInTheWorkspace(
            MountPointId mountId,
            ICollection<MergeChange> mergeChanges,
            ILoadedChecker loadedChecker,
            List<MergeChange> mergesChanges)
        {
            foreach (MergeChange change in mergeChanges)
            {
                if (!loadedChecker.IsItemLoaded(mountId, change.Item))
                    continue;

                AddMergeChange(change, mergesChanges);
            }
        }

        /// <summary>
        /// Adds one entry per type that GetMergeChangeTypes returns, so a change listing two types
        /// adds two entries with the same item and source revision.
        /// </summary>
        void AddMergeChange(
            MergeChange change, List<MergeChange> mergeChanges)
        {
            List<MergeChangeType> changeTypes =
                MergeChangeTypesOperator.GetMergeChangeTypes(change.Type);

            foreach (MergeChangeType type in changeTypes)
                mergeChanges.Add(
                    new MergeChange(change.Item, change.SourceRevisionId, type));
        }

        IList<MergeChangesInfo> mMergesChangesInfo;
        WorkspaceTree mWkTree;
    }
}
