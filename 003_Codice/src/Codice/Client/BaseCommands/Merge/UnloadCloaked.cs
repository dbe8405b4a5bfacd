/*
 * After a merge, unloads items that the merge adds, that are currently loaded and that match the
 * cloaked rules. ForItemsAddedOnMerge builds one filter from the rules. UnloadAddedOnMount gathers
 * added items from directory conflicts, add dependencies and adds to apply, and unloads the
 * matching loaded ones. It then repeats on the mount of each resolved writable xlink conflict with
 * the same filter. The set of loaded item ids comes from the workspace tree handler and is
 * refreshed as items are unloaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Matcher;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Merge
{
    public static class UnloadCloaked
    {
        public static void ForItemsAddedOnMerge(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergeTreeResult merges,
            List<string> cloakedRules,
            IWorkspaceTreeHandler wkTreeHandler,
            IOperationsHandler operationsHandler)
        {
            Filter cloakedFilter = BuildCloakedFilter(cloakedRules);

            UnloadAddedOnMount(
                wkInfo,
                mount,
                merges,
                cloakedFilter,
                wkTreeHandler,
                operationsHandler);
        }

        static void UnloadAddedOnMount(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergeTreeResult merges,
            Filter cloakedFilter,
            IWorkspaceTreeHandler wkTreeHandler,
            IOperationsHandler operationsHandler)
        {
            List<Difference> itemsToUnload = FindAddedOnConflicts(
                merges.GetAllDirectoryConflictsWithoutXlinkConflicts());

            itemsToUnload.AddRange(merges.AddDependencies.Cast<Difference>());

            itemsToUnload.AddRange(merges.AddsToApply.Cast<Difference>());

            // With nothing added and no writable xlink conflicts there is nothing to unload.
            if (itemsToUnload.Count == 0 && merges.WritableXlinkConflicts.Count == 0)
                return;

            // A mount missing from the workspace tree stops the pass for this mount and for its
            // xlinks alike.
            MountPointWithPath mountNode = wkTreeHandler.GetMountPointFromId(
                wkInfo, mount.Id, false);

            if (mountNode == null)
                return;

            IDictionary loadedItemIds = wkTreeHandler.GetLoadedItems(
                wkInfo, mount);

            // Each candidate must have revision info, be loaded, and have a repository path that
            // matches the cloaked filter before it is unloaded by its workspace path.
            foreach (Difference diff in itemsToUnload)
            {
                if (diff.RevInfo == null)
                    continue;

                if (!loadedItemIds.Contains(diff.RevInfo.ItemId))
                    continue;

                string itemCmPath = wkTreeHandler.GetItemCmPath(wkInfo, mount,
                    diff.RevInfo.ItemId);

                if (!PathMatcher.Match(cloakedFilter, itemCmPath))
                    continue;

                operationsHandler.OpUnloadItem(wkInfo,
                    WorkspacePath.GetWorkspacePathFromCmPath(
                        wkInfo.ClientPath, itemCmPath, Path.DirectorySeparatorChar));

                // After a directory the whole loaded set is read again because its contents may be
                // affected; a file only drops its own entry.
                if (diff.IsDirectory)
                    loadedItemIds = wkTreeHandler.GetLoadedItems(wkInfo, mount);
                else
                    loadedItemIds.Remove(diff.ItemId);
            }

            if (merges.WritableXlinkConflicts.Count == 0)
                return;

            WorkspaceNodeFinder nodeFinder = MergePathResolverBuilder.BuildWorkspaceNodeFinder(
                wkInfo, mount, wkTreeHandler);

            var pathResolver = MergePathResolverBuilder.BuildPathResolver(
                mount, nodeFinder);

            // Only resolved xlink conflicts whose merge result holds non-empty conflicts are
            // followed. Each recursion gets the xlink's own mount, built through the path
            // resolver.
            foreach (ClientWritableXlinkConflict wxc in merges.WritableXlinkConflicts)
            {
                if (!wxc.IsResolved())
                    continue;

                if (wxc.XlinkMergeResult == null ||
                    wxc.XlinkMergeResult.ResultConflicts == null ||
                    wxc.XlinkMergeResult.ResultConflicts.IsEmpty())
                {
                    continue;
                }

                MountPointWithPath xlinkMount = XlinkMountPointBuilder
                    .BuildXlinkMountPointWithClientPath(
                        wxc, mount.Mount, pathResolver);

                UnloadAddedOnMount(wkInfo, xlinkMount, wxc.XlinkMergeResult.ResultConflicts,
                    cloakedFilter, wkTreeHandler, operationsHandler);
            }
        }

        /// <summary>
        /// Collects the source diffs with status Added from directory conflicts that have a source
        /// diff and no destination resolution.
        /// </summary>
        static List<Difference> FindAddedOnConflicts(ArrayList dirConflicts)
        {
            List<Difference> result = new List<Difference>();

            foreach (DirectoryConflict conflict in dirConflicts)
            {
                if (conflict.SrcDiff==null
                    || conflict.HasDestinationResolution())
                    continue;

                if (conflict.SrcDiff.Status != Difference.DiffNodeStatus.Added)
                    continue;

                result.Add(conflict.SrcDiff);
            }
            return result;
        }

        /// <summary>
        /// The filter uses the local file system's path comparer, comparison and case setting, and
        /// every rule is added in list order.
        /// </summary>
        static Filter BuildCloakedFilter(List<string> cloakedRules)
        {
            Filter result = new Filter(
                PathHelper.GetPathComparer(),
                PathHelper.GetPathComparison(),
                PathHelper.IsCaseInsensitiveFs());

            foreach (string rule in cloakedRules)
                result.AddRule(rule);

            return result;
        }
    }
}
