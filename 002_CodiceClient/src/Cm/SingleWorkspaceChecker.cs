/*
 * Makes sure every path given to a command lies in one workspace and returns that workspace, or
 * null when the list is empty. The first path fixes the workspace, and each later path passes only
 * if it lies under that workspace's client path. Any other path is resolved only to choose the
 * error: a null result is checked with ISNOT_WK, and otherwise MULTIPLE_WORKSPACE_NOT_ALLOWED is
 * thrown with the command name.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm
{
    public class SingleWorkspaceChecker
    {
        public static WorkspaceInfo Check(IList<string> paths, string command)
        {
            if (paths.Count == 0)
                return null;

            IWorkspaceHandler wkHandler = CmConnection.Get().GetWorkspaceHandler();
            WorkspaceInfo wkInfo = wkHandler.GetWorkspaceFromPath(paths[0]);

            CmAssert.CheckCmNull(wkInfo, "ISNOT_WK", paths[0]);

            char directorySeparatorChar = PathHelper.GetDirectorySeparatorChar(wkInfo.ClientPath);

            for (int i = 1; i < paths.Count; i++)
            {
                if (PathHelper.IsContainedOnWithDirSeparator(paths[i],
                        wkInfo.ClientPath, directorySeparatorChar)) continue;

                WorkspaceInfo wkInfoTemp = wkHandler.GetWorkspaceFromPath(paths[i]);

                CmAssert.CheckCmNull(wkInfoTemp, "ISNOT_WK", paths[i]);

                throw new CmClientException("MULTIPLE_WORKSPACE_NOT_ALLOWED", command);
            }

            return wkInfo;
        }
    }
}
