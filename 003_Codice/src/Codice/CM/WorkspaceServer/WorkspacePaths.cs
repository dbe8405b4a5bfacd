/*
 * Picks the workspace a command should act on from a list of paths. In single-workspace mode every
 * path must share one workspace, and the list is returned unchanged. Otherwise paths are grouped
 * per workspace, and paths outside any workspace are added to notInWorkspaceErrors. The group with
 * the most paths is returned, and the paths of every other group are added to the same error list
 * as ISNOT_WK.
 */
using System.Collections.Generic;
using Codice.CM.Common;

namespace Codice.CM.WorkspaceServer
{
    public static class WorkspacePathsClassifier
    {
        public class WorkspacePaths
        {
            public WorkspaceInfo WkInfo;
            public IList<string> Paths;
        }

        public static WorkspacePaths GetValidWorkspacePaths(
            IList<string> paths,
            IList<ItemError> notInWorkspaceErrors,
            bool bAllowSingleWkOnly,
            string command)
        {
            if (bAllowSingleWkOnly)
            {
                WorkspacePaths singleWkPaths = new WorkspacePaths();
                singleWkPaths.WkInfo = SingleWorkspaceChecker.Check(paths, command);
                singleWkPaths.Paths = paths;

                return singleWkPaths;
            }

            ICollection<WorkspacePaths> pathsByWk = ClassifyPathsByWorkspace(
                paths, notInWorkspaceErrors);

            // Returns null when no path belongs to a workspace; the error list then holds all of
            // them.
            if (pathsByWk.Count == 0)
                return null;

            // Example: a1 and a2 in workspace A, b1 in B and x outside any workspace. This returns
            // A with a1 and a2, while x and b1 end up as errors.
            WorkspacePaths mostUsedWorkspace = GetMostUsedWorkspacePaths(pathsByWk);

            DiscardPathsInOtherWorkspaces(pathsByWk, mostUsedWorkspace, notInWorkspaceErrors);

            return mostUsedWorkspace;
        }

        private static ICollection<WorkspacePaths> ClassifyPathsByWorkspace(
            IList<string> paths, IList<ItemError> notInWorkspaceErrors)
        {
            // Keyed by the WorkspaceInfo object, so grouping follows WorkspaceInfo's equality.
            Dictionary<WorkspaceInfo, WorkspacePaths> pathsToWk = new Dictionary<WorkspaceInfo, WorkspacePaths>();

            foreach (string path in paths)
            {
                WorkspaceInfo wkInfo = WorkspaceHandler.Get().GetWorkspaceFromPath(path);

                if (wkInfo == null)
                {
                    notInWorkspaceErrors.Add(new ItemError(path, new CmException("ISNOT_WK", path)));
                    continue;
                }

                WorkspacePaths wkPaths;

                if (!pathsToWk.TryGetValue(wkInfo, out wkPaths))
                {
                    wkPaths = new WorkspacePaths();
                    wkPaths.WkInfo = wkInfo;
                    wkPaths.Paths = new List<string>();
                    pathsToWk.Add(wkInfo, wkPaths);
                }

                wkPaths.Paths.Add(path);
            }

            return pathsToWk.Values;
        }

        private static WorkspacePaths GetMostUsedWorkspacePaths(ICollection<WorkspacePaths> candidates)
        {
            WorkspacePaths mostUsedWorkspacePaths = null;
            int maxCount = -1;

            foreach (WorkspacePaths candidate in candidates)
            {
                // Only strictly smaller groups are skipped, so among groups tied for the most
                // paths the last one enumerated wins. maxCount starts at -1, so the first group is
                // always taken.
                if (candidate.Paths.Count < maxCount)
                    continue;

                mostUsedWorkspacePaths = candidate;
                maxCount = candidate.Paths.Count;
            }

            return mostUsedWorkspacePaths;
        }

        private static void DiscardPathsInOtherWorkspaces(
            ICollection<WorkspacePaths> pathsByWk,
            WorkspacePaths mostUsedWorkspace,
            IList<ItemError> notInWorkspaceErrors)
        {
            foreach (WorkspacePaths candidate in pathsByWk)
            {
                if (candidate == mostUsedWorkspace)
                    continue;

                foreach (string path in candidate.Paths)
                {
                    notInWorkspaceErrors.Add(new ItemError(
                        path, new CmException("ISNOT_WK", path)));
                }
            }
        }
    }
}
