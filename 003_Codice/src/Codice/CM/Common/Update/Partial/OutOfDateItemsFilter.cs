/*
 * Splits the moves found for one mount into moves that can be applied and moves that must be
 * dropped. It then keeps deletes that would remove a local ancestor of a dropped move's source.
 * FilterMoves runs first, and its filteredMoves output is the input of
 * FilterDeletesForFilteredMoves. Both work against the local tree cache of the given mount. Item
 * ids are compared as plain objects in hash sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;

namespace Codice.CM.Common.Update.Partial
{
    internal static class OutOfDateItemsFilter
    {
        /// <summary>
        /// Returns the moves whose destination parent already exists locally, or is itself among
        /// the adds of this mount. Every other move goes to filteredMoves.
        /// </summary>
        internal static List<DiffMoved> FilterMoves(
            MountPointId mountId,
            LazyTreeNodeCache localTreeCache,
            List<DiffMoved> moves,
            List<DiffChanged> adds,
            out List<DiffMoved> filteredMoves)
        {
            filteredMoves = new List<DiffMoved>();

            // With no moves, the caller gets back the same list instance, and filteredMoves stays
            // empty.
            if (moves.Count == 0)
                return moves;

            List<DiffMoved> validMoves = new List<DiffMoved>();
            HashSet<object> addsOfTheSameMountCache = null;

            foreach (DiffMoved move in moves)
            {
                TreeNode newParentNode;
                if (localTreeCache.Cache.TryGetNode(mountId, move.DstParentItemId, out newParentNode))
                {
                    validMoves.Add(move);
                    continue;
                }

                // With no adds, a destination parent that is missing locally cannot appear later,
                // so the move is dropped.
                if (adds.Count == 0)
                {
                    filteredMoves.Add(move);
                    continue;
                }

                // The set of added item ids is built only once, on the first move that needs it.
                if (addsOfTheSameMountCache == null)
                    addsOfTheSameMountCache = BuildDiffsCache(adds);

                if (!addsOfTheSameMountCache.Contains(move.DstParentItemId))
                {
                    filteredMoves.Add(move);
                    continue;
                }

                validMoves.Add(move);
            }

            return validMoves;
        }

        internal static List<DiffChanged> FilterDeletesForFilteredMoves(
            MountPointId mountId,
            LazyTreeNodeCache localTreeCache,
            List<DiffMoved> filteredMoves,
            List<DiffChanged> deletes)
        {
            // When nothing was dropped or nothing is deleted, the input list is returned
            // unchanged.
            if (deletes.Count == 0 || filteredMoves.Count == 0)
                return deletes;

            HashSet<object> deletedItemsCache = BuildDiffsCache(deletes);

            HashSet<object> deletedParentsOfMovedItemsSet = new HashSet<object>();

            foreach (DiffMoved move in filteredMoves)
            {
                // Every delete is already known to be an ancestor, so no further move can add
                // anything.
                if (deletedParentsOfMovedItemsSet.Count == deletes.Count)
                    break;

                TreeNode localParent;
                if (!localTreeCache.Cache.TryGetNode(mountId, move.SrcParentItemId, out localParent))
                    continue;
                // Walks up from the local source parent. It stops at a missing node, at a node
                // without revision info, at an xlink node (the mount boundary) or at the root.
                while (IsValidParent(localParent))
                {
                    if (deletedItemsCache.Contains(localParent.RevInfo.ItemId))
                        deletedParentsOfMovedItemsSet.Add(localParent.ItemId);

                    if (!localTreeCache.Cache.TryGetParent(localParent, out localParent))
                        break;
                }
            }

            if (deletedParentsOfMovedItemsSet.Count == 0)
                return deletes;

            // Works on a copy, so the caller's deletes list is never modified. The loop runs
            // backwards so that RemoveAt does not shift the entries still to be checked.
            List<DiffChanged> validDeletes = new List<DiffChanged>(deletes);

            for (int i = validDeletes.Count - 1; i >= 0; --i)
            {
                if (!deletedParentsOfMovedItemsSet.Contains(validDeletes[i].ItemId))
                    continue;
                validDeletes.RemoveAt(i);
            }

            return validDeletes;
        }

        static bool IsValidParent(TreeNode localParent)
        {
            return localParent != null &&
                localParent.RevInfo != null &&
                !XlinkTreeNode.IsXlinkNode(localParent);
        }

        /// <summary>
        /// Collects the ItemId of every diff, so membership tests take constant time.
        /// </summary>
        static HashSet<object> BuildDiffsCache(List<DiffChanged> diffs)
        {
            HashSet<object> cache = new HashSet<object>();
            foreach (DiffChanged diff in diffs)
                cache.Add(diff.ItemId);
            return cache;
        }
    }
}
