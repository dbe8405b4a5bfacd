/*
 * Completes a merge result with the file conflicts stored for pending incoming changes, per mount.
 * Complete loads those conflicts and, if there are any, works on a clone of the merge result.
 * WalkMountPoints descends the writable xlink conflicts from the workspace root and combines each
 * mount's stored conflicts with the ones already found there, removing every mount it handles from
 * the lookup. Mounts left over have no xlink conflict in the result, so
 * PlugFileConflictsInEmptyMergeResult builds the chain of xlink conflicts down to each of them.
 * Finally, xlink merge sources without repository info get it from their xlink's repository spec.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer.DataStore.IncomingChanges;

namespace Codice.Client.BaseCommands.Merge.IncomingChanges
{
    public static class CompleteFindMergeWithPendingIncomingFileConflicts
    {
        public static MergeResult Complete(
            WorkspaceInfo wkInfo, MergeResult merges, IWorkspaceTreeHandler treeHandler)
        {
            List<FileConflictsPerMount> pendingFileConflictsPerMount =
                StoreIncomingChanges.FileConflicts.Load(
                    wkInfo, new StoreIncomingChanges.FileConflicts.RetrieveRevisionInfos(), treeHandler);

            // With nothing stored, the original result is returned as it is, not a clone.
            if (pendingFileConflictsPerMount == null || pendingFileConflictsPerMount.Count == 0)
                return merges;

            WorkspaceXlinkList wkXlinksList = treeHandler.GetWorkspaceXlinks(wkInfo);

            MergeResult completedMergeResult = CompleteMergeResult(
                merges,
                pendingFileConflictsPerMount,
                wkXlinksList);

            ResolveRepositoryInfoForNewConflicts(
                completedMergeResult,
                RepositorySpecResolverProvider.Get());

            return completedMergeResult;
        }

        public static MergeResult CompleteMergeResult(
            MergeResult mergeResult,
            List<FileConflictsPerMount> pendingConflicts,
            WorkspaceXlinkList wkXlinksList)
        {
            MergeResult clonedMergeResult = CloneMergeResult(mergeResult);
            // The completed result is marked as having its ancestor calculated, whatever status
            // the incoming result had.
            clonedMergeResult.ResultStatus = MergeResultStatus.AncestorCalculated;

            if (clonedMergeResult.ResultConflicts == null)
                clonedMergeResult.ResultConflicts = new MergeTreeResult();

            Dictionary<MountPointId, FileConflictsPerMount> pendingConflictsPerMountId =
                new Dictionary<MountPointId, FileConflictsPerMount>();

            // Add throws if two stored entries have equal mount ids.
            foreach (FileConflictsPerMount fileConflictsPerMount in pendingConflicts)
                pendingConflictsPerMountId.Add(fileConflictsPerMount.MountId, fileConflictsPerMount);

            WalkMountPoints(
                MountPointId.WORKSPACE_ROOT, clonedMergeResult, pendingConflictsPerMountId);

            // An empty lookup means every stored mount was matched during the walk.
            if (pendingConflictsPerMountId.Count == 0)
                return clonedMergeResult;

            foreach (FileConflictsPerMount fileConflictsPerMount in pendingConflictsPerMountId.Values)
            {
                PlugFileConflictsInEmptyMergeResult(
                    clonedMergeResult, fileConflictsPerMount, wkXlinksList);
            }

            return clonedMergeResult;
        }

        internal static void ResolveRepositoryInfoForNewConflicts(
            MergeResult mergeResult, IRepositorySpecResolver resolver)
        {
            if (mergeResult == null || mergeResult.ResultConflicts == null)
                return;

            foreach (ClientWritableXlinkConflict writableXlinkConflict
                in mergeResult.ResultConflicts.WritableXlinkConflicts)
            {
                // Only conflicts without repository info are filled, from the destination xlink's
                // repository spec. The conflicts that PlugFileConflictsInEmptyMergeResult creates
                // are resolved with merge sources that carry no repository info.
                if (writableXlinkConflict.XlinkMergeSource.repInfo == null)
                {
                    writableXlinkConflict.XlinkMergeSource.repInfo =
                        resolver.GetRepInfo(writableXlinkConflict.Dst.Xlink.RepSpec);
                }

                // Recurses into nested results so that xlink conflicts at every depth are covered.
                ResolveRepositoryInfoForNewConflicts(
                    writableXlinkConflict.XlinkMergeResult, resolver);
            }
        }

        static void WalkMountPoints(
            MountPointId mountId,
            MergeResult mergeResult,
            Dictionary<MountPointId, FileConflictsPerMount> allConflicts)
        {
            FileConflictsPerMount fileConflictsPerMount;

            if (mergeResult == null)
                return;

            // Removing the mount once it is found leaves only unmatched mounts for plugging
            // afterwards.
            if (allConflicts.TryGetValue(mountId, out fileConflictsPerMount))
            {
                allConflicts.Remove(mountId);

                // A mount with stored conflicts but no conflicts of its own gets an empty tree to
                // receive them.
                if (mergeResult.ResultConflicts == null)
                    mergeResult.ResultConflicts = new MergeTreeResult();

                CombinePendingFileConflicts.CombineFileConflict(
                    fileConflictsPerMount.FileConflicts,
                    mergeResult.ResultConflicts.FileConflicts);
            }

            if (mergeResult.ResultConflicts == null)
                return;

            foreach(ClientWritableXlinkConflict writableXlinkConflict
                in mergeResult.ResultConflicts.WritableXlinkConflicts)
            {
                // The child mount id is built from the xlink GUID and this mount's id, the same
                // way ChangesByMount and MergeSourceByMount build them.
                WalkMountPoints(
                    MountPointId.BuildForXlink(
                        GetXlinkIdFromConflict(writableXlinkConflict), mountId),
                    writableXlinkConflict.XlinkMergeResult,
                    allConflicts);
            }
        }

        static void PlugFileConflictsInEmptyMergeResult(
            MergeResult mergeResult,
            FileConflictsPerMount fileConflictsPerMount,
            WorkspaceXlinkList wkXlinksList)
        {
            // Lists the mount chain from the top ancestor down to the target. For mount C under B
            // under root R this gives [R, B, C], and the loop starts at index 1 because the passed
            // result already stands for R.
            List<MountPointId> mountsList = GetListOfMountsGuidIds(fileConflictsPerMount.MountId);

            ClientWritableXlinkConflict conflictToResolve = null;

            for (int i = 1 ; i < mountsList.Count; i++)
            {
                // Reuses this level's xlink conflict when the result has one, matched by xlink
                // GUID alone; otherwise it creates an empty resolved conflict and adds it.
                conflictToResolve = FindExistingConflict(
                    mountsList[i], mergeResult.ResultConflicts.WritableXlinkConflicts);

                if (conflictToResolve == null)
                {
                    conflictToResolve = CreateWritableXlinkConflict(
                        mountsList[i], wkXlinksList);

                    mergeResult.ResultConflicts.WritableXlinkConflicts.Add(conflictToResolve);
                }

                // Descends so that the next level is looked up inside this xlink's merge result.
                mergeResult = conflictToResolve.XlinkMergeResult;
            }

            // A mount with no parent gives a one-element chain, so there is no xlink conflict to
            // fill.
            if (conflictToResolve == null)
                return;

            ResolveXlinkConflictInfo(conflictToResolve, fileConflictsPerMount);
        }

        private static ClientWritableXlinkConflict CreateWritableXlinkConflict(
            MountPointId mountId, WorkspaceXlinkList wkXlinksList)
        {
            WorkspaceXlink wkXlink = wkXlinksList.GetById(mountId);

            // Without the workspace xlink no conflict can be built, so combining the conflicts
            // fails.
            if (wkXlink == null)
            {
                throw new Exception(
                  string.Format(
                    "The mount {0} was not found, the conflicts cannot be combined", mountId.ToString()));
            }

            // Source and destination are each built from their own clone of the same xlink, both
            // marked as added with protection -1.
            ClientWritableXlinkConflict conflict = new ClientWritableXlinkConflict(
                BuildDiff(wkXlink.CloneClientXlink(), wkXlink.RelativePath, wkXlink.ParentItemId),
                BuildDiff(wkXlink.CloneClientXlink(), wkXlink.RelativePath, wkXlink.ParentItemId));

            // Resolved with an empty result that has its ancestor calculated, so deeper levels and
            // file conflicts can be placed under it.
            ResolveEmptyXlinkConflict(conflict);

            return conflict;
        }

        private static ClientWritableXlinkConflict FindExistingConflict(
            MountPointId mountId, Codice.CM.Common.Serialization.MergeConflictArray writableXlinkConflicts)
        {
            foreach (ClientWritableXlinkConflict existingConflict in writableXlinkConflicts)
            {
                if (mountId.Id == GetXlinkIdFromConflict(existingConflict))
                    return existingConflict;
            }

            return null;
        }

        private static void ResolveEmptyXlinkConflict(ClientWritableXlinkConflict conflict)
        {
            MergeResult xlinkconflictMergeResult = new MergeResult();
            xlinkconflictMergeResult.ResultStatus = MergeResultStatus.AncestorCalculated;
            xlinkconflictMergeResult.ResultConflicts = new MergeTreeResult();

            conflict.Resolve(new MergeSource(), xlinkconflictMergeResult);
        }

        /// <summary>
        /// Re-resolves the target mount's conflict with the stored file conflicts, ancestor
        /// changesets and source and destination changesets; repository info is left for
        /// ResolveRepositoryInfoForNewConflicts.
        /// </summary>
        private static void ResolveXlinkConflictInfo(
            ClientWritableXlinkConflict conflict,
            FileConflictsPerMount fileConflictsPerMount)
        {
            MergeResult xlinkconflictMergeResult = new MergeResult();
            xlinkconflictMergeResult.ResultStatus = MergeResultStatus.AncestorCalculated;
            xlinkconflictMergeResult.AncestorCsetIds = fileConflictsPerMount.AncestorCsetIds;

            xlinkconflictMergeResult.ResultConflicts = new MergeTreeResult();
            xlinkconflictMergeResult.ResultConflicts.FileConflicts.AddRange(
                fileConflictsPerMount.FileConflicts);

            MergeSource xlinkMergeSource = new MergeSource();
            xlinkMergeSource.srcCsetId = fileConflictsPerMount.SourceCsetId;
            xlinkMergeSource.dstCsetId = fileConflictsPerMount.DestinationCsetId;

            conflict.Resolve(xlinkMergeSource, xlinkconflictMergeResult);
        }

        private static DiffXlinkChanged BuildDiff(Codice.Client.Commands.Xlinks.ClientXlink xlink, string cmPath, long parentItemId)
        {
            return new DiffXlinkChanged(
                xlink,
                -1, //protection
                cmPath,
                parentItemId,
                Codice.CM.Common.Merge.Difference.DiffNodeStatus.Added);
        }

        private static List<MountPointId> GetListOfMountsGuidIds(MountPointId mountId)
        {
            List<MountPointId> resultList = new List<MountPointId>();
            do
            {
                // Inserting at the front orders the list from the top ancestor down to the
                // starting mount.
                resultList.Insert(0, mountId);
                mountId = mountId.Parent;
            } while (mountId != null);

            return resultList;
        }

        private static Guid GetXlinkIdFromConflict(WritableXlinkConflict wXlinkConflict)
        {
            // A copy merge identifies the xlink by its source side, and other merges identify it
            // by the destination side.
            DiffXlinkChanged xlinkDiff = wXlinkConflict.IsCopyMerge ? wXlinkConflict.Src : wXlinkConflict.Dst;
            return xlinkDiff.Xlink.GUID;
        }

        /// <summary>
        /// Returns null for a null result. Otherwise it copies the status and ancestor data, clones
        /// the conflict tree when there is one, and recursively clones the merge results hanging
        /// from each writable xlink conflict.
        /// </summary>
        private static MergeResult CloneMergeResult(MergeResult mergeResult)
        {
            if (mergeResult == null)
                return null;

            MergeResult clonedMergeResult = new MergeResult();
            clonedMergeResult.AncestorCsetIds = mergeResult.AncestorCsetIds;
            clonedMergeResult.ResultStatus = mergeResult.ResultStatus;
            clonedMergeResult.VirtualAncestors = mergeResult.VirtualAncestors;

            if (mergeResult.ResultConflicts == null)
                return clonedMergeResult;

            clonedMergeResult.ResultConflicts = (MergeTreeResult)mergeResult.ResultConflicts.Clone();

            foreach (ClientWritableXlinkConflict conflict in mergeResult.ResultConflicts.WritableXlinkConflicts)
            {
                conflict.XlinkMergeResult = CloneMergeResult(conflict.XlinkMergeResult);
                conflict.XlinkMergeSubSetResult = CloneMergeResult(conflict.XlinkMergeSubSetResult);
            }

            return clonedMergeResult;
        }
    }
}
