/*
 * Loads workspace content for browsing. GetChildren merges the controlled children of a path, read
 * from the local workspace tree, with the file-system entries under that path, and turns entries
 * that match no controlled child into private nodes. The class also returns the root node and the
 * mount point of a client path, and gives direct access to the internal changed tree through the
 * workspace tree handler.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;
using Codice.Client.Common.GameUI;
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.GameUI.Trees
{
    public static class WorkspaceTreeLoader
    {
        public static TreeChangedNode UnsafeGetInternalChangedTree(WorkspaceInfo wkInfo)
        {
            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().
                GetWorkspaceTreeHandler();

            return wkTreeHandler.UnsafeGetInternalChangesTree(wkInfo);
        }

        /// <summary>
        /// Controlled children come first in the result and private ones after. When
        /// bOnlyControlled is true, no private nodes are built.
        /// </summary>
        public static List<ConfigurationTreeNode> GetChildren(
            WorkspaceInfo wkInfo,
            MountPoint mount,
            string path,
            bool bOnlyControlled,
            FsReader fsReader)
        {
            List<ConfigurationTreeNode> result = new List<ConfigurationTreeNode>();

            ConfigurationTreeNode wkNode = LoadFromWorkspace(wkInfo, path);
            // Both steps below share this dictionary, and LoadPrivateChildren removes entries from
            // it.
            Dictionary<string, FsNode> fsChildren = fsReader.GetNodesHashed(path);

            if (wkNode != null &&
                wkNode.HasChildren)
            {
                // This runs before LoadPrivateChildren removes matched entries, because it must
                // still find the file-system nodes of checked-out children.
                UpdateCheckedOutSizes(fsChildren, wkNode.Children);

                result.AddRange(wkNode.Children);
            }

            if (bOnlyControlled)
                return result;

            List<ConfigurationTreeNode> privateChildren = LoadPrivateChildren(
                mount, path, result, fsChildren);

            result.AddRange(privateChildren);

            return result;
        }

        public static ConfigurationTreeNode GetRoot(WorkspaceInfo wkInfo)
        {
            return LoadFromWorkspace(wkInfo, wkInfo.ClientPath);
        }

        public static MountPoint GetMountPointFromPath(WorkspaceInfo wkInfo, string path)
        {
            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().
                GetWorkspaceTreeHandler();

            // The client path is converted to a repository path relative to the workspace root
            // before the lookup. The method returns null when no mount matches.
            MountPointWithPath mwp = wkTreeHandler.GetMountPointFromCmPath(
                wkInfo, WorkspacePath.ClientToCM(path, wkInfo.ClientPath));

            return mwp == null ? null : mwp.Mount;
        }

        static List<ConfigurationTreeNode> LoadPrivateChildren(
            MountPoint mount,
            string path,
            List<ConfigurationTreeNode> controlledChildren,
            Dictionary<string, FsNode> fsChildren
        )
        {
            List<ConfigurationTreeNode> result = new List<ConfigurationTreeNode>();

            // With nothing on disk there are no private children, even if controlled children
            // exist.
            if (fsChildren == null || fsChildren.Count == 0)
                return result;

            foreach (ConfigurationTreeNode controlledChild in controlledChildren)
            {
                FsNode fsChild = FsReader.FindFsNode(fsChildren, controlledChild.Name);

                if (fsChild.Name == string.Empty)
                    continue;

                // Matched entries are removed from the caller's dictionary, so the entries left
                // over are the private ones. For example, with disk entries a, b and c and a
                // controlled child b, private nodes are built for a and c.
                fsChildren.Remove(fsChild.Name);
            }

            foreach (FsNode child in fsChildren.Values)
                result.Add(new PrivateConfigurationTreeNode(mount, child, path));

            return result;
        }

        static void UpdateCheckedOutSizes(
            Dictionary<string, FsNode> fsChildren,
            List<ConfigurationTreeNode> children
        )
        {
            foreach (ConfigurationTreeNode child in children)
            {
                // Only checked-out children take their size from the file on disk; the others keep
                // the size from their revision.
                if (!child.RevInfo.CheckedOut)
                    continue;

                FsNode fsChild = FsReader.FindFsNode(fsChildren, child.Name);
                if (fsChild.Name == string.Empty)
                    continue;

                child.RevInfo.Size = fsChild.Size;
            }
        }

        static ConfigurationTreeNode LoadFromWorkspace(WorkspaceInfo wkInfo, string path)
        {
            return LocalTreeLoader.GetLocalConfigurationNode(wkInfo, path);
        }
    }
}
