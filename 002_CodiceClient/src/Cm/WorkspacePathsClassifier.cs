/*
 * Picks the workspace that a list of paths belongs to. With bIgnoreFailed, the first path that
 * maps to a workspace fixes it. That path and later paths inside its client path are kept, and
 * every other path is added to notInWorkspaceErrors as an ISNOT_WK error. Otherwise
 * SingleWorkspaceChecker.Check decides from all the paths, and the caller's list is returned
 * unchanged.
 */
using System.Collections.Generic;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm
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
            List<ItemError> notInWorkspaceErrors,
            bool bIgnoreFailed,
            string command)
        {
            if (bIgnoreFailed)
                return ClassifyPathsInFirstWorkspace(paths, notInWorkspaceErrors);

            var result = new WorkspacePaths();

            result.WkInfo = SingleWorkspaceChecker.Check(paths, command);
            result.Paths = paths;
            
            return result;
        }

        static WorkspacePaths ClassifyPathsInFirstWorkspace(
            IList<string> paths,
            List<ItemError> notInWorkspaceErrors)
        {
            // An empty list, or one where no path maps to a workspace, gives null.
            if (paths.Count == 0)
                return null;

            // separator is set together with result and is read only once result is non-null, so
            // its zero starting value is never used.
            char separator = (char)0;
            WorkspacePaths result = null;

            IWorkspaceHandler wkHandler = CmConnection.Get().GetWorkspaceHandler();

            foreach (string path in paths)
            {
                if (result != null)
                {
                    // Later paths are not looked up again; only containment in the chosen
                    // ClientPath counts. Example: for "/x", "/wk/a", "/other/b" where only "/wk/a"
                    // lies in a workspace rooted at "/wk", "/x" and "/other/b" become errors and
                    // Paths is ["/wk/a"].
                    if (PathHelper.IsContainedOnWithDirSeparator(
                            path, result.WkInfo.ClientPath, separator))
                    {
                        result.Paths.Add(path);
                    }
                    else
                        notInWorkspaceErrors.Add(new ItemError(path,
                            new CmException("ISNOT_WK", path)));
                    continue;
                }

                WorkspaceInfo wkInfo = wkHandler.GetWorkspaceFromPath(path);

                if (wkInfo != null)
                {
                    result = new WorkspacePaths();

                    result.WkInfo = wkInfo;
                    result.Paths = new List<string> { path };
                    
                    separator = PathHelper.GetDirectorySeparatorChar(wkInfo.ClientPath);
                }
                else
                    notInWorkspaceErrors.Add(new ItemError(path,
                        new CmException("ISNOT_WK", path)));
            }

            return result;
        }
    }
}
