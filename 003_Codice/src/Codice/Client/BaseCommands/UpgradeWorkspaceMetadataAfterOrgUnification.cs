/*
 * Rewrites a workspace's stored repository specs when their server has the form slug@cloud and the
 * org cache maps that slug to an id, replacing the server with id@cloud. UpgradeIfNeeded checks
 * first without a lock, then locks the workspace, checks again, and stops if incoming changes or
 * pending merge links exist. It collects every repository spec in the workspace tree, including
 * xlink targets, and translates each one. Only if all translate does it update the trees, the
 * selector text and the client config's workspace server. Any exception is logged rather than
 * thrown.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;
using Codice.CM.WorkspaceServer;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public static class UpgradeWorkspaceMetadataAfterOrgUnification
    {
        public static void UpgradeIfNeeded(WorkspaceInfo wkInfo)
        {
            if (wkInfo == null)
                return;

            try
            {
                ISelectorHandler selectorHandler = CmConnection.Get().GetSelectorHandler();

                RepositorySpec repSpec = selectorHandler.GetRepositorySpec(wkInfo);

                IUnityOrgCache unityOrgCache = CmConnection.Get().UnityOrgCache;

                string newServer;
                // This check runs without the lock, so workspaces that need nothing are never
                // locked.
                if (!TryTranslateOrgServer(
                        repSpec.Server, unityOrgCache, out newServer))
                    return;

                TransactionManager.Get().LockWorkspace(wkInfo, LockingOperationType.Upgrade);
                try
                {
                    // recalculate after lock...
                    repSpec = selectorHandler.GetRepositorySpec(wkInfo);
                    // The spec is read again because it may have changed before the lock was
                    // taken.
                    if (!TryTranslateOrgServer(
                            repSpec.Server, unityOrgCache, out newServer))
                        return;

                    IOperationsHandler operationsHandler = CmConnection.Get().GetOperationsHandler();

                    if (operationsHandler.IsIncomingChangesInProgress(wkInfo) ||
                        operationsHandler.GetAllPendingMergeLinks(wkInfo).Count != 0)
                    {
                        // can't be sure the upgrade was done (when at=>@ @ local server
                        // migration) was done because the workspace might not be the same
                        // since the beginning
                        return;
                    }

                    IWorkspaceTreeHandler workspaceTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

                    HashSet<RepositorySpec> wkRepSpecs = GetWorkspaceRepSpecs(wkInfo, workspaceTreeHandler);

                    // The selector's spec is added even if the tree lacks it. The set's comparer
                    // ignores server case, so duplicates collapse.
                    wkRepSpecs.Add(repSpec);

                    Dictionary<RepositorySpec, RepositorySpec> repSpecsTable =
                        new Dictionary<RepositorySpec, RepositorySpec>(wkRepSpecs.Count, new RepositorySpecEqualityComparer());

                    foreach (RepositorySpec old in wkRepSpecs)
                    {
                        RepositorySpec result;
                        // A single spec that cannot be resolved stops the whole upgrade before
                        // anything is written, so trees, selector and config are left as they
                        // were. Specs on other servers map to themselves.
                        if (!TryTranslateRepSpec(old, unityOrgCache, out result))
                            return;

                        repSpecsTable.Add(old, result);
                    }

                    UpgradeTrees(wkInfo, repSpecsTable,
                        workspaceTreeHandler);

                    // The key is always present because repSpec was added to wkRepSpecs above.
                    RepositorySpec upgradedRepSpec = repSpecsTable[repSpec];

                    UpdateSelector(wkInfo, repSpec, upgradedRepSpec, selectorHandler);

                    UpgradeClientConf(repSpec.Server, upgradedRepSpec.Server);
                }
                finally
                {
                    TransactionManager.Get().UnlockWorkspace(wkInfo);
                }
            }
            catch (Exception ex)
            {
                // wkInfo is known to be non-null here, and the caller continues as if no upgrade
                // was needed.
                mLog.ErrorFormat(
                    "Cannot upgrade workspace '{0}'. Error: {1}{2}{3}",
                    wkInfo.ClientPath,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        /// <summary>
        /// Only occurrences of the old spec text written inside double quotes are replaced, and the
        /// whole selector text is saved back.
        /// </summary>
        static void UpdateSelector(
            WorkspaceInfo wkInfo,
            RepositorySpec oldRepSpec,
            RepositorySpec newRepSpec,
            ISelectorHandler selectorHandler)
        {
            string selector = selectorHandler.GetSelectorText(wkInfo);

            string oldRepSpecText = "\"" + oldRepSpec + "\"";
            string newRepSpecText = "\"" + newRepSpec + "\"";

            selector = selector.Replace(oldRepSpecText, newRepSpecText);

            selectorHandler.SetSelector(wkInfo, selector);
        }

        static void UpgradeClientConf(string oldServer, string newServer)
        {
            ClientConfigData clientConfData = ClientConfig.Get().GetClientConfigData();

            // The config changes only when its workspace server equals the old server exactly,
            // including case.
            if (!oldServer.Equals(clientConfData.WorkspaceServer))
                return;

            clientConfData.WorkspaceServer = newServer;

            ClientConfig.Get().Save(clientConfData);
        }

        /// <summary>
        /// Returns true with result unchanged when the server is not an org cloud server. Otherwise
        /// it resolves the repository, fetches its info again by id from its server, and builds the
        /// new spec from the repository name and the translated server. It returns false only when
        /// that throws.
        /// </summary>
        static bool TryTranslateRepSpec(
            RepositorySpec repSpec,
            IUnityOrgCache cache,
            out RepositorySpec result)
        {
            result = repSpec;

            string server;
            if (!TryTranslateOrgServer(repSpec.Server, cache, out server))
                return true;

            try
            {
                RepositoryInfo resolvedRepInfo =
                    RepositorySpecResolverProvider.Get()
                        .GetRepInfo(repSpec);

                resolvedRepInfo = CmConnection.Get()
                    .GetRepositoryHandler(resolvedRepInfo.Server)
                    .GetRepositoryInfo(resolvedRepInfo.Id);

                result = RepositorySpec.BuildFromNameAndResolvedServer(
                    resolvedRepInfo.Name,
                    server);

                mLog.DebugFormat(
                    "Resolved repSpec '{0}' -> '{1}'.",
                    repSpec,
                    result);

                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Cannot resolve repSpec '{0}'. Upgrade will not continue. Error: {1}{2}{3}",
                    repSpec,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// For example, "myorg@cloud" gives the slug "myorg", and if the cache maps it to id "42"
        /// the result is "42@cloud". The slug is the text before the first '@'. It returns false,
        /// with newServer null, if the suffix is missing or the slug is not cached.
        /// </summary>
        static bool TryTranslateOrgServer(
            string server,
            IUnityOrgCache cache,
            out string newServer)
        {
            newServer = null;

            if (!server.EndsWith(AtCloud))
                return false;

            string orgSlug = server.Substring(0, server.IndexOf('@'));

            string orgId;
            if (!cache.TryGetIdFromSlug(orgSlug, out orgId))
                return false;

            newServer = orgId + AtCloud;
            return true;
        }

        static void UpgradeTrees(
            WorkspaceInfo wkInfo,
            Dictionary<RepositorySpec, RepositorySpec> repSpecsTable,
            IWorkspaceTreeHandler treeHandler)
        {
            // Trees are updated in memory first and then saved.
            treeHandler.UpdateRepositorySpecsInTrees(wkInfo, repSpecsTable);

            treeHandler.SaveTree(wkInfo);
        }

        /// <summary>
        /// Walks the tree breadth-first under a reader lock, collecting the root spec, each child's
        /// spec and each xlink's target spec. Nodes without children are never queued.
        /// </summary>
        static HashSet<RepositorySpec> GetWorkspaceRepSpecs(
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler treeHandler)
        {
            treeHandler.AcquireReaderLock(wkInfo);

            try
            {
                WorkspaceTreeNode rootNode =
                    treeHandler.UnsafeGetInternalWorkspaceTreeNode(wkInfo, wkInfo.ClientPath);

                HashSet<RepositorySpec> result = new HashSet<RepositorySpec>(new RepositorySpecEqualityComparer());

                result.Add(rootNode.RepSpec);

                if (!rootNode.HasChildren)
                    return result;

                Queue<WorkspaceTreeNode> nodesQueue = new Queue<WorkspaceTreeNode>();

                nodesQueue.Enqueue(rootNode);

                while (nodesQueue.Count > 0)
                {
                    WorkspaceTreeNode currentNode = nodesQueue.Dequeue();

                    foreach (WorkspaceTreeNode childNode in currentNode.Children)
                    {
                        result.Add(childNode.RepSpec);

                        if (XlinkWorkspaceTreeNode.IsXlinkWkNode(childNode))
                            result.Add(XlinkWorkspaceTreeNode.GetXlink(childNode).RepSpec);

                        if (!childNode.HasChildren)
                            continue;

                        nodesQueue.Enqueue(childNode);
                    }
                }

                return result;
            }
            finally
            {
                treeHandler.ReleaseReaderLock(wkInfo);
            }
        }

        /// <summary>
        /// Names must match exactly while servers match ignoring case. Hashing only the name stays
        /// consistent because equal specs always share a name.
        /// </summary>
        class RepositorySpecEqualityComparer : IEqualityComparer<RepositorySpec>
        {
            bool IEqualityComparer<RepositorySpec>.Equals(RepositorySpec x, RepositorySpec y)
            {
                if (x == y)
                    return true;

                if (!x.Name.Equals(y.Name))
                    return false;

                return x.Server.Equals(y.Server, StringComparison.OrdinalIgnoreCase);
            }

            int IEqualityComparer<RepositorySpec>.GetHashCode(RepositorySpec obj)
            {
                return obj.Name.GetHashCode();
            }
        }

        static readonly ILog mLog = LogManager.GetLogger(
            "UpgradeWorkspaceMetadataAfterOrgUnification");

        static readonly string AtCloud = "@cloud";
    }
}
