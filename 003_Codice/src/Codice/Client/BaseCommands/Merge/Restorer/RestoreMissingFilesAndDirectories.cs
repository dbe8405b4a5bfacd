/*
 * Entry point that restores missing items for a merge on a mount. It returns early when the merge
 * is empty or when no cloaking rules are defined for the workspace root. Otherwise it builds a
 * MissingFinder over the involved mounts and a MissingLoader, sharing one cloaked filter between
 * the finder and the loader. It then runs the loader for the mount.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Merge.Restorer
{
    public static class RestoreMissingFilesAndDirectories
    {
        public static void Restore(
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler treeHandler,
            MountPointWithPath mount,
            MergeResult merges)
        {
            if (IsEmptyMerge(merges))
                return;

            // The filter is created before the rule check because the same instance is reused by
            // both the finder and the loader.
            WkCloakedFilesFilter cloakedFilter = WkCloakedFilesFilter.CreateForWorkspace(
                GlobalConfig.Instance, wkInfo, true);

            if (!IsRestorationNeeded(wkInfo, cloakedFilter))
                return;

            IMissingFinder missingFinder = MissingFinder.Build(
                wkInfo, mount, merges, cloakedFilter, treeHandler);

            MissingLoader loader = new MissingLoader(
                wkInfo, treeHandler, missingFinder, cloakedFilter);

            loader.LoadMissingItems(mount, merges);
        }

        static bool IsEmptyMerge(MergeResult merges)
        {
            return merges == null || merges.ResultConflicts == null
                || merges.ResultConflicts.IsEmpty();
        }

        static bool IsRestorationNeeded(WorkspaceInfo wkInfo, WkCloakedFilesFilter cloakedFilter)
        {
            return cloakedFilter.AreRulesDefinedForPath(wkInfo.ClientPath);
        }
    }
}
