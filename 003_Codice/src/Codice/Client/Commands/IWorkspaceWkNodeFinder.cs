/*
 * Contract returning workspace tree nodes by path. It takes one path with or without a recursion
 * flag, or many paths with a WorkspaceTreeRecursion value, which returns a list.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.Commands
{
    public interface IWorkspaceWkNodeFinder
    {
        WorkspaceTreeNode GetWorkspaceTree(
            WorkspaceInfo wkInfo,
            string path,
            bool bRecurse);

        List<WorkspaceTreeNode> GetWorkspaceTrees(
            WorkspaceInfo wkInfo,
            List<string> paths,
            WorkspaceTreeRecursion recursion);

        WorkspaceTreeNode GetWorkspaceTree(WorkspaceInfo wkInfo, string path);
    }
}
