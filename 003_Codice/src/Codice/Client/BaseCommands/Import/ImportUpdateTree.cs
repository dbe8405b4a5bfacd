/*
 * Merges a newly loaded tree into a ServerTree and stores the result in the TreeLoader cache.
 * Starting at "/", each matched node is overwritten with the new node's name, revision and
 * protection. New children missing locally are attached as they are, and matching ones are
 * recursed into. Local children absent from the new tree are left untouched.
 */
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Import
{
    internal static class ImportUpdateTree
    {
        internal static void Update(
            ServerTree localTree,
            TreeNode root,
            TreeLoader treeLoader)
        {
            DoUpdateTree(CmPath.CmPathSeparator, localTree, root);

            treeLoader.SaveTree(localTree.Root);
        }

        static void DoUpdateTree(
            string cmpath,
            ServerTree localTree,
            TreeNode newNode)
        {
            if (localTree == null)
                return;

            // GetNodeToModify clones the path into the local tree, so the nodes edited here are
            // that tree's own copies. A miss is logged with the new node's changeset and its
            // subtree is skipped.
            TreeNode local = localTree.GetNodeToModify(cmpath);

            if (local == null)
            {
                mLog.WarnFormat(
                    string.Format("Could not locate item '{0}' in tree. (cs:{1}). Skipped.",
                    cmpath, newNode.RevInfo.Changeset));
                return;
            }

            local.Name = newNode.Name;
            local.RevInfo = newNode.RevInfo;
            local.ItemFSProtection = newNode.ItemFSProtection;

            if (newNode.Children == null)
                return;

            foreach (TreeNode server in newNode.Children)
            {
                TreeNode localChild = local.GetChildByName(server.Name);

                if (localChild == null)
                {
                    local.AddChild(server);
                    continue;
                }

                DoUpdateTree(
                    WorkspacePath.CombineCmPath(
                        cmpath, server.Name),
                    localTree,
                    server);
            }
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("import");
    }
}
