/*
 * Loads the workspace's local tree through LoadWorkspaceTree, either from the workspace root or
 * from a given path. The two configuration-tree methods differ only in the start path and the
 * boolean they pass: true for the root and false for a single path.
 */
using Codice.Client.Common.GameUI;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.Tree;
using Codice.CM.WorkspaceServer.Tree.GameUI;

namespace Codice.Client.GameUI.Trees
{
    public static class LocalTreeLoader
    {
        public static ConfigurationTreeNode GetLocalConfigurationTree(WorkspaceInfo wkInfo)
        {
            return LoadWorkspaceTree.AsConfigurationTree(wkInfo, wkInfo.ClientPath, true);
        }

        public static TreeNode GetLocalTree(WorkspaceInfo wkInfo)
        {
            return LoadWorkspaceTree.AsTree(wkInfo, wkInfo.ClientPath);
        }

        public static ConfigurationTreeNode GetLocalConfigurationNode(
            WorkspaceInfo wkInfo, string wkPath)
        {
            return LoadWorkspaceTree.AsConfigurationTree(wkInfo, wkPath, false);
        }
    }
}
