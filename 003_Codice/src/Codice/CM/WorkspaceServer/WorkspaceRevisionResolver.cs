/*
 * Maps an item id and repository to a path in a workspace tree. The constructor walks the whole
 * tree once, indexes each node by a key built from its item id, its repository's name and its
 * server id, and logs how long that took. GetPath then looks a node up and rebuilds its path from
 * the chain of parents.
 */
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.LogWrapper;
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.WorkspaceServer
{
    public class WorkspaceRevisionResolver
    {
        public WorkspaceRevisionResolver(WorkspaceTreeNode root)
        {
            int start = System.Environment.TickCount;

            mNodeCache = new Dictionary<string, WorkspaceTreeNode>();

            BrowseAndCacheNodes(root);

            int elapsed = System.Environment.TickCount - start;

            mLog.DebugFormat("Time creating the WorkspaceRevisionResolver {0}ms", elapsed);
        }

        void BrowseAndCacheNodes(WorkspaceTreeNode root)
        {
            // A later node with the same key replaces an earlier one, so the last one visited
            // wins.
            string key = GetNodeKey(root.RevInfo.ItemId, root.RepSpec);

            mNodeCache[key] = root;

            if (!root.HasChildren)
                return;

            foreach (WorkspaceTreeNode node in root.Children)
                BrowseAndCacheNodes(node);
        }

        /// <summary>
        /// Returns null for an unknown item. Example: for a node b.txt whose parent src hangs from
        /// a parentless node r, the loop builds r, src and b.txt joined with the platform
        /// separator; the directory part r/src is then joined with b.txt again.
        /// </summary>
        public string GetPath(long itemId, RepositorySpec repSpec)
        {
            string key = GetNodeKey(itemId, repSpec);

            WorkspaceTreeNode foundNode;
            if (!mNodeCache.TryGetValue(key, out foundNode))
                return null;

            WorkspaceTreeNode parentNode = foundNode;
            string fullPath = foundNode.Name;

            while (parentNode.Parent != null)
            {
                parentNode = parentNode.Parent;
                fullPath = Path.Combine(parentNode.Name, fullPath);
            }

            string dirPath = Path.GetDirectoryName(fullPath);

            // if there is no directory acctually it is location in root
            if (dirPath == null)
                dirPath = fullPath;

            return Path.Combine(dirPath, foundNode.Name);
        }

        /// <summary>
        /// Example: item 42 in repository code gives "42@code@" followed by the server id. The
        /// server id is looked up once per RepositorySpec and then kept in mRepSpecsCache.
        /// </summary>
        private string GetNodeKey(long itemId, RepositorySpec repSpec)
        {
            string strRepSpec;
            if (!mRepSpecsCache.TryGetValue(repSpec, out strRepSpec))
            {
                string serverId = ServerLocator.Get().GetServerId(repSpec.Server).ToString();
                strRepSpec = string.Format(
                "@{0}@{1}", repSpec.Name, serverId);
                mRepSpecsCache[repSpec] = strRepSpec;
            }

            return string.Concat(itemId.ToString(), strRepSpec);
        }

        Dictionary<string, WorkspaceTreeNode> mNodeCache;
        Dictionary<RepositorySpec, string> mRepSpecsCache = new Dictionary<RepositorySpec, string>();

        private static readonly ILog mLog = LogManager.GetLogger("WorkspaceTreeResolver");
    }
}
