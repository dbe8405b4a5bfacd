/*
 * Maps revision and item ids found in a workspace tree to their GUIDs, grouped by each node's
 * repository spec. Init walks the tree breadth-first, stores GUIDs that revisions already carry
 * and queues the remaining ids. ResolveGuids then turns each spec into a repository and fetches
 * the missing GUIDs in one call per repository. Negative ids count as local and are neither queued
 * nor looked up, and GetGuid answers Guid.Empty for those and for any miss.
 */
using System.Collections.Generic;

using Codice.Client.Commands.WkTree;
using Codice.CM.Common;

using Codice.Client.Common;
using Codice.CM.Interfaces;

using System;

namespace Codice.Client.Cm.Commands.Ls
{
    internal class WorkspaceTreeGuidRetriever
    {
        /// <summary>
        /// A null root leaves the current table untouched. Otherwise results reach mTable only
        /// after every server call has returned.
        /// </summary>
        internal void Init(WorkspaceTreeNode root)
        {
            if (root == null)
                return;

            Dictionary<RepositorySpec, List<long>> objects = new Dictionary<RepositorySpec, List<long>>();
            Dictionary<RepositorySpec, Dictionary<long, Guid>> table = new Dictionary<RepositorySpec, Dictionary<long, Guid>>();

            AddNode(root, objects, table);

            ResolveGuids(objects, table);

            mTable = table;
        }

        internal Guid GetGuid(
            RepositorySpec spec,
            long objId)
        {
            // Negative ids return Guid.Empty at once, matching their exclusion when the table was
            // built.
            if (mTable == null || IsLocalId(objId))
                return System.Guid.Empty;

            Dictionary<long, Guid> objId2Guid;
            if (!mTable.TryGetValue(spec, out objId2Guid))
                return System.Guid.Empty;

            Guid result;
            if (!objId2Guid.TryGetValue(objId, out result))
                return System.Guid.Empty;

            return result;
        }

        /// <summary>
        /// Here the repository comes from each node's RepSpec, not from a path, so nodes need no
        /// path bookkeeping during the walk.
        /// </summary>
        static void AddNode(
            WorkspaceTreeNode root,
            Dictionary<RepositorySpec, List<long>> objects,
            Dictionary<RepositorySpec, Dictionary<long, Guid>> table)
        {
            Queue<WorkspaceTreeNode> queue = new Queue<WorkspaceTreeNode>();
            queue.Enqueue(root);

            while (queue.Count > 0)
            {
                WorkspaceTreeNode currentNode = queue.Dequeue();

                Add(
                    currentNode,
                    objects,
                    table
                );

                if (!currentNode.HasChildren)
                    continue;

                foreach (WorkspaceTreeNode child in currentNode.Children)
                    queue.Enqueue(child);
            }
        }

        static void Add(
            WorkspaceTreeNode node,
            Dictionary<RepositorySpec, List<long>> objects,
            Dictionary<RepositorySpec, Dictionary<long, Guid>> table)
        {
            AddRevisionInfoIds(
                node.RevInfo,
                node.RepSpec,
                objects, table
            );
        }

        static void AddRevisionInfoIds(
            RevisionInfo revInfo,
            RepositorySpec spec,
            Dictionary<RepositorySpec, List<long>> objects,
            Dictionary<RepositorySpec, Dictionary<long, Guid>> table)
        {
            // Revisioninfo can be null in case of occupied paths
            if (revInfo == null)
                return;

            // The revision id and the item id are filtered separately, so a revision with a local
            // id can still contribute its item id. For example, Id -3 with ItemId 12 queues only
            // 12.
            if (!IsLocalId(revInfo.Id))
            {
                if (revInfo.GUID != Guid.Empty)
                    GetOrCreateTable(spec, table)[revInfo.Id] = revInfo.GUID;
                else
                    GetOrCreateObjectsList(spec, objects).Add(revInfo.Id);
            }

            if (!IsLocalId(revInfo.ItemId))
                GetOrCreateObjectsList(spec, objects).Add(revInfo.ItemId);
        }

        static void ResolveGuids(
            Dictionary<RepositorySpec, List<long>> objects,
            Dictionary<RepositorySpec, Dictionary<long, Guid>> table)
        {
            SpecResolver specResolver = new SpecResolver();
            foreach (RepositorySpec spec in objects.Keys)
            {
                // A spec that does not resolve is skipped, so its queued ids get no GUID. GUIDs
                // copied from revisions for that spec stay in the table.
                RepositoryInfo repInfo = specResolver.GetRepInfo(spec);
                if (repInfo == null)
                    continue;

                IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

                long[] ids = objects[spec].ToArray();

                // guids[i] answers ids[i], so the result must match the request order and length.
                Guid[] guids = itemHandler.GetObjectGuids(
                    repInfo.Id, ids);

                Dictionary<long, Guid> id2Guid = GetOrCreateTable(spec, table);

                for (int i = 0; i < ids.Length; i++)
                {
                    // Keys already present are kept, which preserves revision GUIDs and ignores
                    // ids that were queued twice.
                    if (id2Guid.ContainsKey(ids[i]))
                        continue;

                    id2Guid.Add(ids[i], guids[i]);
                }
            }
        }

        static List<long> GetOrCreateObjectsList(
            RepositorySpec spec,
            Dictionary<RepositorySpec, List<long>> objects)
        {
            List<long> result;
            if (!objects.TryGetValue(spec, out result))
            {
                result = new List<long>();
                objects.Add(spec, result);
            }

            return result;
        }

        static Dictionary<long, Guid> GetOrCreateTable(
            RepositorySpec spec,
            Dictionary<RepositorySpec, Dictionary<long, Guid>> table)
        {
            Dictionary<long, Guid> result;
            if (!table.TryGetValue(spec, out result))
            {
                result = new Dictionary<long, Guid>();
                table.Add(spec, result);
            }

            return result;
        }

        static bool IsLocalId(long id)
        {
            return id < 0;
        }

        /// <summary>
        /// Keyed by RepositorySpec with the dictionary's default equality, not RepSpecComparer.
        /// GetGuid therefore needs a spec that equals, under RepositorySpec's own Equals, the one
        /// on the tree nodes.
        /// </summary>
        Dictionary<RepositorySpec, Dictionary<long, Guid>> mTable =
            new Dictionary<RepositorySpec, Dictionary<long, Guid>>();

    }
}
