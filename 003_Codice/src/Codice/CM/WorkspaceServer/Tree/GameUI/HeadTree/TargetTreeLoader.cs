/*
 * Loads the tree of a mount at a given changeset, preferring the local trees storage and falling
 * back to the server. Each entry point first compares the locally stored security timestamp with
 * the repository's current one and drops the cached tree of the mount when they differ. On a cache
 * miss, the server tree is built, incrementally from an older cached changeset when possible. Its
 * xlinks are resolved into ClientXlinks, and the result is saved locally with the server
 * timestamp. The configuration variant builds this plain TreeNode tree and converts it into a
 * ConfigurationTreeNode tree.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.GameUI;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer.DataStore.Trees;
using Codice.LogWrapper;

namespace Codice.CM.WorkspaceServer.Tree.GameUI.HeadTree
{
    static class TargetTreeLoader
    {
        internal static MountTreeContent<ConfigurationTreeNode>
            GetTargetConfigurationTree(
                WorkspaceInfo wkInfo,
                MountPoint mount,
                RepositoryInfo repInfo,
                long csetId,
                string rootCmPath)
        {
            // The cache is discarded only when the server timestamp is known and differs. For
            // example, local 100 and server 120 delete it, local null and server 120 delete it,
            // and a failed server query (null) keeps it.
            long? mountSecurityTimestamp =
                LocalTreesStorage.GetSecurityTimestamp(wkInfo, mount.Id);

            long? serverSecurityTimestamp =
                GetSecurityTimestampForRepo(repInfo);

            if (serverSecurityTimestamp.HasValue &&
                mountSecurityTimestamp != serverSecurityTimestamp)
                LocalTreesStorage.DeleteTreeForMount(wkInfo, mount.Id);

            // A null result means no cached tree exists for this changeset and root path, so the
            // tree is fetched from the server.
            MountTreeContent<ConfigurationTreeNode> treeContent =
                LocalTreesStorage.LoadAsConfigurationNode(
                    wkInfo, mount, csetId, rootCmPath);

            if (treeContent != null)
                return treeContent;

            return GetConfigurationTreeFromServer(
                wkInfo, mount, repInfo, csetId, rootCmPath,
                serverSecurityTimestamp);
        }

        internal static MountTreeContent<TreeNode> GetTargetTree(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            RepositoryInfo repInfo,
            long csetId,
            string rootCmPath)
        {
            long? mountSecurityTimestamp =
                LocalTreesStorage.GetSecurityTimestamp(wkInfo, mountId);

            long? serverSecurityTimestamp =
                GetSecurityTimestampForRepo(repInfo);

            if (serverSecurityTimestamp.HasValue &&
                mountSecurityTimestamp != serverSecurityTimestamp)
                LocalTreesStorage.DeleteTreeForMount(wkInfo, mountId);

            MountTreeContent<TreeNode> treeContent =
                LocalTreesStorage.LoadAsTreeNode(
                    wkInfo, mountId, csetId, rootCmPath);

            if (treeContent != null)
                return treeContent;

            return GetTreeFromServer(
                wkInfo, mountId, repInfo, csetId, rootCmPath,
                serverSecurityTimestamp);
        }

        static MountTreeContent<ConfigurationTreeNode> GetConfigurationTreeFromServer(
            WorkspaceInfo wkInfo,
            MountPoint mount,
            RepositoryInfo repInfo,
            long csetId,
            string rootCmPath,
            long? serverTimestamp)
        {
            // Get the full tree from server because it may be pruned
            // to display to the user.
            MountTreeContent<TreeNode> fullServerTreeContent =
                GetTreeFromServer(
                    wkInfo, mount.Id, repInfo, csetId, rootCmPath,
                    serverTimestamp);

            if (fullServerTreeContent == null)
                return null;

            // The cache holds the plain TreeNode form, saved inside GetTreeFromServer. Only the
            // converted configuration tree is returned here.
            MountTreeContent<ConfigurationTreeNode> serverTreeContent =
                new MountTreeContent<ConfigurationTreeNode>();

            // ConvertTree fills serverTreeContent.XlinkNodes as it walks, so the list is complete
            // once the tree is assigned.
            serverTreeContent.Tree = TreeNodeConverter.ConvertTree(
                mount, fullServerTreeContent.Tree,
                serverTreeContent.XlinkNodes);

            return serverTreeContent;
        }

        static MountTreeContent<TreeNode> GetTreeFromServer(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            RepositoryInfo repInfo,
            long csetId,
            string rootCmPath,
            long? serverTimestamp)
        {
            MountTreeContent<TreeNode> treeContent =
                new MountTreeContent<TreeNode>();

            treeContent.Tree = BuildServerTree(
                wkInfo, mountId, repInfo, csetId, rootCmPath);

            // Xlinks are resolved before saving, so the tree passed to SaveTree already carries
            // ClientXlink data and the XlinkNodes list is populated.
            ResolveXlinks(treeContent, repInfo);

            LocalTreesStorage.SaveTree(
                wkInfo, mountId, csetId, rootCmPath, treeContent.Tree, serverTimestamp);

            return treeContent;
        }

        static TreeNode BuildServerTree(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            RepositoryInfo repInfo,
            long csetId,
            string rootCmPath)
        {
            // A cached changeset of -1 or 0 is treated as having no usable base tree, so the full
            // tree is requested.
            long cachedCset = LocalTreesStorage.GetCachedCset(
                wkInfo, mountId);

            if (cachedCset == -1 || cachedCset == 0)
                return GetFullTreeFromServer(repInfo, csetId, rootCmPath);

            // The older cached tree serves as the base that the server diff is applied to.
            MountTreeContent<TreeNode> cachedContent =
                LocalTreesStorage.LoadAsTreeNode(
                    wkInfo, mountId, cachedCset, rootCmPath);

            if (cachedContent == null)
                return GetFullTreeFromServer(repInfo, csetId, rootCmPath);

            try
            {
                DiffResult diffResult = GetDifferences(
                    repInfo, csetId, cachedCset, rootCmPath);

                // A null diff result is taken to mean nothing changed, and the cached tree is
                // reused as the new tree.
                if (diffResult == null)
                    return cachedContent.Tree;

                // ApplyDifferences mutates the cached tree object in place to turn it into the
                // tree for csetId.
                return DifferencesApplier.ApplyDifferences(
                    diffResult.Diffs, cachedContent.Tree);
            }
            catch(Exception e)
            {
                mLog.ErrorFormat(
                    "The head tree {0} cannot be built using the cached tree {1} "
                  + "because of the following error, so the full tree will be "
                  + "obtained from the server. Error: {2} {3}",
                    csetId, cachedCset,
                    e.Message, e.StackTrace);

                return GetFullTreeFromServer(repInfo, csetId, rootCmPath);
            }
        }

        static DiffResult GetDifferences(
            RepositoryInfo repInfo, long csetId, long cachedCset, string rootCmPath)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            // The diff is requested in a form meant for applying, including changed directories
            // and using secured trees.
            DiffModifiers modifiers =
                DiffModifiers.ReturnForApplying |
                DiffModifiers.IncludeChangedDirectories |
                DiffModifiers.UseSecuredTrees;

            // A root path of "/" diffs the whole repository. Any other root needs a subtree diff,
            // which an older server may not support.
            if (rootCmPath == "/")
                return itemHandler.Diff(
                    repInfo.Id, cachedCset, csetId, modifiers);

            try
            {
                return itemHandler.SubtreeDiff(
                    repInfo.Id, cachedCset, csetId, rootCmPath, modifiers);
            }
            catch(Exception e)
            {
                // A not-supported-method error becomes a message asking to upgrade the server. All
                // other errors are rethrown with their original stack.
                if (NotSupportedMethod.IsNotSupportedMethodError(e))
                {
                    throw new Exception(string.Format(
                        "The current version of the server '{0}' doesn't support the partial "
                      + "readonly xlinks. Please upgrade the server.",
                        ResolveServer.ToDisplayString(repInfo.Server)));
                }

                throw;
            }
        }

        static TreeNode GetFullTreeFromServer(
            RepositoryInfo repInfo, long csetId, string rootCmPath)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            // Fetches the recursive tree under rootCmPath. A null answer is reported as a missing
            // changeset, formatted as "changeset@repspec".
            TreeNode serverTree = itemHandler.GetChangesetTree(
                repInfo.Id, csetId, rootCmPath, TreeOptions.Recursive);

            if (serverTree == null)
                throw new CmException(
                    "CHANGESET_DOESNTEXIST",
                        string.Format(
                            "{0}@{1}",
                            csetId,
                            RepositorySpecExtensions.ToDisplayString(repInfo.GetRepSpec())));

            return serverTree;
        }

        static void ResolveXlinks(
            MountTreeContent<TreeNode> treeContent, RepositoryInfo repInfo)
        {
            // Only children are examined, so the root node itself is never treated as an xlink. A
            // childless root needs no walk at all.
            if (!treeContent.Tree.HasChildren)
                return;

            // Breadth-first walk. Children with children are queued before the xlink check, so
            // content beneath an xlink node is visited too.
            Queue<TreeNode> pendingNodesToProcess = new Queue<TreeNode>();
            pendingNodesToProcess.Enqueue(treeContent.Tree);
            while (pendingNodesToProcess.Count > 0)
            {
                TreeNode node = pendingNodesToProcess.Dequeue();
                foreach (TreeNode childNode in node.Children)
                {
                    if (childNode.HasChildren)
                        pendingNodesToProcess.Enqueue(childNode);

                    if (!XlinkTreeNode.IsXlinkNode(childNode))
                        continue;

                    XlinkTreeNode xlinkNode = (XlinkTreeNode)childNode;

                    // Each stored Xlink is replaced by a ClientXlink. This is what allows
                    // TreeNodeAdapter to cast xlinks to ClientXlink later.
                    xlinkNode.UpdateXlink(
                        GetClientXlink(xlinkNode.Xlink, repInfo));

                    treeContent.XlinkNodes.Add(xlinkNode);
                }
            }
        }

        static ClientXlink GetClientXlink(
            Xlink xlink, RepositoryInfo parentRepInfo)
        {
            // The RepSpec is resolved relative to the parent repository, and the changeset id is
            // then looked up by the xlink's changeset GUID in that repository.
            ClientXlink clientXlink = ClientXlink.Clone(xlink);

            clientXlink.RepSpec =
                XlinkResolver.Get().GetValidRepositorySpec(
                    xlink, parentRepInfo);

            clientXlink.ChangesetId = TryGetChangesetId(
                clientXlink.RepSpec, clientXlink.ChangesetGuid);

            return clientXlink;
        }

        /// <summary>
        /// Any failure to reach the repository or find the changeset yields -1 instead of aborting
        /// the tree load.
        /// </summary>
        static long TryGetChangesetId(RepositorySpec repSpec, Guid csetGuid)
        {
            try
            {
                RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
                return XlinkResolver.Get().GetChangesetId(repInfo, csetGuid);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// A failure is logged and returns null. The callers then keep the local cache and save new
        /// trees with no timestamp.
        /// </summary>
        static long? GetSecurityTimestampForRepo(RepositoryInfo repInfo)
        {
            ISecurityHandler securityHandler = CmConnection.Get().GetSecurityHandler(repInfo.Server);
            try
            {
                return securityHandler.GetLastTreesSecurityModifiedTime(repInfo.Id);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Could not get the security timestamp for repo {0}. Error:{1}{2}{3}",
                    repInfo.ToString(), e.Message, Environment.NewLine, e.StackTrace);
                return null;
            }
        }
        private static readonly ILog mLog = LogManager.GetLogger("HeadTree");
    }
}
