/*
 * Maps revision and item ids in a repository tree to their GUIDs, resolved in one batch per
 * repository. Init walks the tree breadth-first from the given repository path, stores GUIDs that
 * revisions already carry and queues the other ids. ResolveGuids then asks each repository's
 * server for the missing ones. GetGuid reads the finished table and gives Guid.Empty for anything
 * it cannot find, so Init must run first for lookups to return real GUIDs.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.Common;

using Codice.Client.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

namespace Codice.Client.Cm.Commands.Ls
{
    internal class TreeContentGuidRetriever
    {
        /// <summary>
        /// The table is built in local dictionaries and only then assigned to mTable, so a server
        /// call that throws leaves the previous table in place.
        /// </summary>
        internal void Init(
            TreeContent tree,
            string cmPath)
        {
            Dictionary<RepositoryInfo, List<long>> objects = new Dictionary<RepositoryInfo, List<long>>();
            Dictionary<RepositoryInfo, Dictionary<long, System.Guid>> table = new Dictionary<RepositoryInfo, Dictionary<long, System.Guid>>();

            AddNode(cmPath, tree.Tree, tree, objects, table);

            ResolveGuids(objects, table);

            mTable = table;
        }

        /// <summary>
        /// Every miss, whether no table, an unknown repository or an unknown id, returns Guid.Empty
        /// rather than throwing.
        /// </summary>
        internal System.Guid GetGuid(
            RepositoryInfo repInfo,
            long objId)
        {
            if (mTable == null)
                return System.Guid.Empty;

            Dictionary<long, System.Guid> objId2Guid;
            if (!mTable.TryGetValue(repInfo, out objId2Guid))
                return System.Guid.Empty;

            System.Guid result;
            if (!objId2Guid.TryGetValue(objId, out result))
                return System.Guid.Empty;

            return result;
        }

        /// <summary>
        /// A breadth-first walk with an explicit queue. Each entry pairs a node with its full
        /// repository path, built by appending the child name to the parent path through
        /// PathHelper.GetPathWithSlash.
        /// </summary>
        static void AddNode(
            string rootCmPath,
            TreeNode root,
            TreeContent treeContent,
            Dictionary<RepositoryInfo, List<long>> objects,
            Dictionary<RepositoryInfo, Dictionary<long, System.Guid>> table)
        {
            Queue<KeyValuePair<string, TreeNode>> queue = new Queue<KeyValuePair<string, TreeNode>>();
            queue.Enqueue(new KeyValuePair<string, TreeNode>(rootCmPath, root));

            while (queue.Count > 0)
            {
                KeyValuePair<string, TreeNode> currentNode = queue.Dequeue();

                string cmPath = currentNode.Key;
                TreeNode treeNode = currentNode.Value;

                Add(cmPath, treeNode, treeContent, objects, table);

                if (!treeNode.HasChildren)
                    continue;

                foreach (TreeNode child in treeNode.Children)
                {
                    string childCmPath =
                        PathHelper.GetPathWithSlash(cmPath) + child.Name;

                    queue.Enqueue(new KeyValuePair<string, TreeNode>(
                        childCmPath, child));
                }
            }
        }

        static void Add(
            string cmPath,
            TreeNode node,
            TreeContent treeContent,
            Dictionary<RepositoryInfo, List<long>> objects,
            Dictionary<RepositoryInfo, Dictionary<long, System.Guid>> table)
        {
            // ItemInfo can be null because TreeNode is visable for directory having only checkedout item
            if (node.RevInfo == null)
                return;

            // The repository is looked up from each node's own path, so one tree can feed ids into
            // several repositories.
            RepositoryInfo repInfo = treeContent.GetRepositoryInfo(cmPath);
            if (repInfo == null)
                return;

            AddRevisionInfoIds(node.RevInfo, repInfo, objects, table);
        }

        /// <summary>
        /// A revision that already has a GUID is stored directly, and otherwise its id is queued
        /// for the server. The item id is queued in both cases.
        /// </summary>
        static void AddRevisionInfoIds(
            RevisionInfo revInfo,
            RepositoryInfo repInfo,
            Dictionary<RepositoryInfo, List<long>> objects,
            Dictionary<RepositoryInfo, Dictionary<long, System.Guid>> table)
        {
            if (revInfo.GUID != System.Guid.Empty)
                GetOrCreateTable(repInfo, table)[revInfo.Id] = revInfo.GUID;
            else
                GetOrCreateObjectsList(repInfo, objects).Add(revInfo.Id);

            GetOrCreateObjectsList(repInfo, objects).Add(revInfo.ItemId);
        }

        /// <summary>
        /// Makes one GetObjectGuids call per repository. guids[i] is paired with ids[i], so the
        /// answer must follow the request order and hold an entry for each id.
        /// </summary>
        static void ResolveGuids(
            Dictionary<RepositoryInfo, List<long>> objects,
            Dictionary<RepositoryInfo, Dictionary<long, System.Guid>> table)
        {
            foreach (RepositoryInfo repInfo in objects.Keys)
            {
                IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

                long[] ids = objects[repInfo].ToArray();

                System.Guid[] guids = itemHandler.GetObjectGuids(
                    repInfo.Id, ids);

                Dictionary<long, System.Guid> id2Guid = GetOrCreateTable(repInfo, table);

                for (int i = 0; i < ids.Length; i++)
                {
                    // Skipping keys already present keeps GUIDs copied from revisions. It also
                    // stops Dictionary.Add from throwing when one id was queued twice: an item id
                    // shared by two nodes gives ids [7, 7], and 7 is stored once.
                    if (id2Guid.ContainsKey(ids[i]))
                        continue;

                    id2Guid.Add(ids[i], guids[i]);
                }
            }
        }

        static List<long> GetOrCreateObjectsList(
            RepositoryInfo repInfo,
            Dictionary<RepositoryInfo, List<long>> objects)
        {
            List<long> result;
            if (!objects.TryGetValue(repInfo, out result))
            {
                result = new List<long>();
                objects.Add(repInfo, result);
            }

            return result;
        }

        static Dictionary<long, System.Guid> GetOrCreateTable(
            RepositoryInfo repInfo,
            Dictionary<RepositoryInfo, Dictionary<long, System.Guid>> table)
        {
            Dictionary<long, System.Guid> result;
            if (!table.TryGetValue(repInfo, out result))
            {
                result = new Dictionary<long, System.Guid>();
                table.Add(repInfo, result);
            }

            return result;
        }

        static bool IsLocalId(long id)
        {
            return id < 0;
        }

        /// <summary>
        /// Keyed by RepositoryInfo with default equality, so GetGuid matches only a RepositoryInfo
        /// that equals, under that type's own Equals, the one TreeContent.GetRepositoryInfo
        /// returned.
        /// </summary>
        Dictionary<RepositoryInfo, Dictionary<long, System.Guid>> mTable =
            new Dictionary<RepositoryInfo, Dictionary<long, System.Guid>>();

    }
}
