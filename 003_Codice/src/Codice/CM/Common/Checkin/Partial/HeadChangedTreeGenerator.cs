/*
 * Produces the head changed tree for a checkin in three steps. It converts the head tree into
 * changed nodes, applies the CheckinDifferencesTree mount by mount, and prunes the result with
 * HeadChangedTreeCleaner. Checkin conflicts either throw CheckinConflictsException or, when errors
 * are ignored, go to the ignored lists, and the attempt reports failure. ApplyDifferences recurses
 * into each child difference tree. It finds the xlinked subtree in the head by relative path, or
 * by the mount's item id when the path does not match.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Checkin.Partial.DifferencesApplier;
using Codice.CM.Common.Checkin.Partial.TreeOperations;
using static Codice.CM.Common.Merge.Difference;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public static class HeadChangedTreeGenerator
    {
        public static bool TryGenerateHeadChangedTree<T>(
            TreeNode headTree,
            CheckinDifferencesTree diffTree,
            AddedDirsLoadedFromHead reusedDirs,
            bool bSkipWarnings,
            IgnoredChanges ignoredChanges,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            CheckinChangesFinder<T> localChgFinder,
            StringComparison pathComparison,
            out T headChgTree) where T : WorkspaceTreeChangedNode, new()
        {
            // Having nothing to apply counts as success, with a null tree.
            if (diffTree == null || diffTree.IsEmpty)
            {
                headChgTree = null;
                return true;
            }
            
            if (headTree == null)
                throw new NotSupportedException("Head tree cannot be null");

            // Differences are applied to this converted tree in place.
            headChgTree = WorkspaceChangedNodeConverter<T>.BuildTreeChangedNode(headTree);

            if (!TryApplyDifferences(
                headChgTree, diffTree, reusedDirs, localChgFinder,
                bSkipWarnings, ignoredChanges,
                bIgnoreErrors, ignoredErrors, pathComparison))
            {
                headChgTree = null;
                return false;
            }

            // Pruning can leave nothing, so a successful call may still return null.
            headChgTree = HeadChangedTreeCleaner.CleanHeadChangedTree(headChgTree);
            return true;
        }

        static bool TryApplyDifferences<T>(T headChgTree, CheckinDifferencesTree diffTree,
            AddedDirsLoadedFromHead reusedDirs,
            CheckinChangesFinder<T> localChgFinder,
            bool bSkipWarnings, IgnoredChanges ignoredChanges,
            bool bIgnoreErrors, List<ItemError> ignoredErrors, StringComparison pathComparison)
            where T : WorkspaceTreeChangedNode, new()
        {
            List<CheckinConflict> conflicts = new List<CheckinConflict>();
            List<GluonFileConflict> fileConflicts = new List<GluonFileConflict>();
            // File conflicts are passed only to the exception. When errors are ignored, only
            // checkin conflicts are recorded.
            ApplyDifferences(diffTree.Mount, headChgTree, diffTree, conflicts, fileConflicts, 
                reusedDirs,localChgFinder, bSkipWarnings, pathComparison);

            // Only checkin conflicts decide failure, and file conflicts alone never do.
            if (conflicts.Count == 0)
                return true;

            if (!bIgnoreErrors)
                throw new CheckinConflictsException(conflicts, fileConflicts);

            foreach (CheckinConflict conflict in conflicts)
            {
                // Each conflict is recorded with its workspace path and its item is excluded from
                // the checkin.
                ignoredErrors.Add(new ItemError(
                    localChgFinder.GetChangeCmPath(conflict.Mount.Id, conflict.ItemId),
                    new Exception(conflict.Description)));

                ignoredChanges.AddIgnoredItem(conflict.Mount.Id, conflict.ItemId);
            }

            return false;
        }

        static void ApplyDifferences<T>(MountPointWithPath headMount, T headMountChgTree,
            CheckinDifferencesTree diffTree,
            IList<CheckinConflict> conflicts,
            List<GluonFileConflict> fileConflicts,
            AddedDirsLoadedFromHead reusedDirs,
            CheckinChangesFinder<T> localChgFinder,
            bool bSkipWarnings,
            StringComparison pathComparison)
            where T : WorkspaceTreeChangedNode, new()
        {
            MountAddedDirsLoadedFromHead mountAddedDirsLoadedFromHead =
                reusedDirs.GetMountAddedDirsLoadedFromHead(headMount.Id);

            var headCachedFinder = new HeadNodeCachedFinder(headMountChgTree,
                mountAddedDirsLoadedFromHead, pathComparison);
            var wktOperations = new WorkspaceChangedTreeOperations<T>(
                headMountChgTree, headCachedFinder, pathComparison);

            // The applier runs only when this mount has its own entries. Child mounts are still
            // handled below.
            if (diffTree.HasDifferences)
            {
                MountDifferencesApplier<T>.ApplyDifferences(
                    diffTree, conflicts, fileConflicts,
                    headCachedFinder,
                    localChgFinder,
                    wktOperations,
                    mountAddedDirsLoadedFromHead,
                    bSkipWarnings,
                    pathComparison);
            }

            if (!diffTree.HasChildren)
                return;

            foreach (CheckinDifferencesTree childTree in diffTree.Children)
            {
                string currentMountRoot = childTree.Mount.MountPath;
                MountPointWithPath childMount = childTree.Mount;
                // The child mount's path, taken from the differences, made relative to the current
                // mount.
                string childRelativePath = headMount.GetRelativeCmPath(childMount.MountPath);

                // When the head still has the child mount's item at that path, the xlink subtree
                // is taken from there.
                if (headCachedFinder.IsValidPathForItem(childRelativePath, childMount.Id.Id))
                {
                    ApplyDifferences(
                        childMount,
                        wktOperations.GetXlinkSubTree(childRelativePath, currentMountRoot),
                        childTree,
                        conflicts, fileConflicts,
                        reusedDirs, localChgFinder,
                        bSkipWarnings, pathComparison);
                }
                else
                {
                    // Otherwise the path where the head keeps that item is looked up.
                    childRelativePath = headCachedFinder.GetItemPath(childMount.Id.Id);

                    // The xlink wasn't loaded in the head tree, loading the full branch subtree is safer
                    // than trying to load a potential subtree
                    if (string.IsNullOrEmpty(childRelativePath))
                    {
                        ApplyDifferences(
                            childMount, default(T),
                            childTree, conflicts, fileConflicts, reusedDirs, localChgFinder,
                            bSkipWarnings, pathComparison);
                        continue;
                    }

                    // Keeps the mount id and repository spec but uses the path found in the head.
                    // currentMountRoot still holds the path from the differences.
                    childMount = new MountPointWithPath(
                        childMount.Id, childMount.RepSpec, headMount.GetFullCmPath(childRelativePath));

                    ApplyDifferences(
                        childMount,
                        wktOperations.GetXlinkSubTree(childRelativePath, currentMountRoot),
                        childTree,
                        conflicts, fileConflicts,
                        reusedDirs, localChgFinder,
                        bSkipWarnings, pathComparison);
                }
            }
        }
    }
}
