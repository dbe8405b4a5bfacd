/*
 * Resolves the workspace of every path and returns it only if all paths share one workspace id.
 * Otherwise it throws a client error naming the command, and an empty list returns null.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.CM.WorkspaceServer
{
    public class SingleWorkspaceChecker
    {
        public static WorkspaceInfo Check(IList<string> paths, string command)
        {
            WorkspaceInfo singleWkInfo = null;

            for (int i = 0; i < paths.Count; i++)
            {
                WorkspaceInfo wkInfo = WorkspaceHandler.Get().GetWorkspaceFromPath(paths[i]);
                CmAssert.CheckCmNull(wkInfo, "ISNOT_WK", paths[i]);

                if (singleWkInfo == null)
                {
                    singleWkInfo = wkInfo;
                    continue;
                }

                // Workspaces are compared by Id, so separate WorkspaceInfo objects for the same
                // workspace still match.
                if (singleWkInfo.Id != wkInfo.Id)
                {
                    throw new CmClientException(
                        "MULTIPLE_WORKSPACE_NOT_ALLOWED",
                        command);
                }
            }

            return singleWkInfo;
        }
    }
}
