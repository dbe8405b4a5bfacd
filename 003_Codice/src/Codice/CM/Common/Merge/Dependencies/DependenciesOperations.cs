/*
 * These types hold merge operations in a queue plus a delayed list, and keep an in-memory index
 * over pending adds and moves. With the index, callers can find the operation that places an entry
 * at a location, by parent item id and entry name or by item id. The constructor fills the index
 * once, and AddMove and UpdateMoveWithTmps adjust it later. Lookups return null when nothing
 * matches.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Merge.Dependencies
{
    public class DependenciesOperations
    {
        public Queue<Difference> Operations = new Queue<Difference>();
        public List<Difference> DelayedOperations = new List<Difference>();
    }

    internal class OperationsCache
    {
        /// <summary>
        /// Each move is indexed under both its source parent and its destination parent. Each add
        /// is indexed under its parent and its item id, where Dictionary.Add throws if two adds
        /// share an item id.
        /// </summary>
        internal OperationsCache(List<DiffChanged> addsToApply, List<DiffMoved> movesToApply)
        {
            mMovesBySrcParentId = new Dictionary<long, List<DiffMoved>>();
            mMovesByDstParentId = new Dictionary<long, List<DiffMoved>>();
            mAddsByParentId = new Dictionary<long, List<DiffChanged>>();
            mAddsByItemId = new Dictionary<object, DiffChanged>();
            foreach (DiffMoved mv in movesToApply)
            {
                AddMove(mv);
            }
            foreach (DiffChanged add in addsToApply)
            {
                AddDifference(add.ParentItemId, add, mAddsByParentId);
                mAddsByItemId.Add(add.ItemId, add);
            }
        }

        internal void AddMove(DiffMoved moved)
        {
            AddDifference(moved.SrcParentItemId, moved, mMovesBySrcParentId);
            AddDifference(moved.DstParentItemId, moved, mMovesByDstParentId);
        }

        /// <summary>
        /// mv must already be indexed, because GetDifferenceList returns null for an unknown parent
        /// and the Remove call would then throw. In the source-parent bucket, mv is replaced by
        /// both temporary moves. The destination-parent bucket changes only when the two parents
        /// differ.
        /// </summary>
        internal void UpdateMoveWithTmps(DiffMoved mv, DiffMoved tmpSrcMv, DiffMoved tmpDstMv)
        {
            List<DiffMoved> parentIdSrcMvs = GetDifferenceList(mv.SrcParentItemId, mMovesBySrcParentId);
            parentIdSrcMvs.Remove(mv);
            parentIdSrcMvs.Add(tmpSrcMv);
            parentIdSrcMvs.Add(tmpDstMv);
            if (mv.SrcParentItemId == mv.DstParentItemId)
                return;
            List<DiffMoved> parentIdDstMvs = GetDifferenceList(mv.DstParentItemId, mMovesByDstParentId);
            parentIdDstMvs.Remove(mv);
            parentIdDstMvs.Add(tmpDstMv);
        }

        /// <summary>
        /// Only the last path segment of move.SrcPath is compared, through FSComparer, and only
        /// among moves whose source parent is srcParentItemId. The first match in list order is
        /// returned.
        /// </summary>
        internal DiffMoved GetMoveBySource(long srcParentItemId, string srcPath)
        {
            List<DiffMoved> movesBySrcParentId = GetDifferenceList(srcParentItemId, mMovesBySrcParentId);
            if (movesBySrcParentId == null)
                return null;
            string srcName = MergePathOperations.GetName(srcPath);
            FSComparer cmPathComparer = FSComparer.Get();
            foreach (DiffMoved move in movesBySrcParentId)
            {
                if (cmPathComparer.IsSameName(MergePathOperations.GetName(move.SrcPath), srcName))
                    return move;
            }
            return null;
        }

        internal DiffMoved GetMoveByDestination(long dstParentItemId, string dstPath)
        {
            return GetDifferenceByName(dstPath, GetDifferenceList(dstParentItemId, mMovesByDstParentId));
        }

        /// <summary>
        /// Only the name segment of each path is compared inside the parent's bucket. With adds
        /// "/a/x" and "/a/y" under parent 5, GetAdded(5, "/b/y") returns the "/a/y" add.
        /// </summary>
        internal Difference GetAdded(long parentItemId, string path)
        {
            return GetDifferenceByName(path, GetDifferenceList(parentItemId, mAddsByParentId));
        }

        /// <summary>
        /// This lookup is by item id alone and does not consider path or parent.
        /// </summary>
        internal Difference GetAdded(object itemId)
        {
            DiffChanged add;
            if (mAddsByItemId.TryGetValue(itemId, out add))
                return add;
            return null;
        }

        /// <summary>
        /// Null is returned both for a parent with no bucket and for an empty bucket, so callers
        /// need to test only one case.
        /// </summary>
        List<T> GetDifferenceList<T>(long parentItemId, Dictionary<long, List<T>> diffsByParent)
            where T : Difference
        {
            List<T> diffs;
            if (!diffsByParent.TryGetValue(parentItemId, out diffs))
                return null;
            if (diffs.Count == 0)
                return null;
            return diffs;
        }

        /// <summary>
        /// The first entry in list order whose name matches is returned. default(T) is null here,
        /// because T is constrained to the Difference class.
        /// </summary>
        T GetDifferenceByName<T>(string path, List<T> diffs)
            where T : Difference
        {
            if (diffs == null)
                return default(T);
            string cmName = MergePathOperations.GetName(path);
            FSComparer cmPathComparer = FSComparer.Get();
            foreach (T diff in diffs)
                if (cmPathComparer.IsSameName(cmName, MergePathOperations.GetName(diff.Path)))
                    return diff;
            return default(T);
        }

        /// <summary>
        /// The bucket for a parent is created on first use. Duplicates are not checked, so adding
        /// the same diff twice lists it twice.
        /// </summary>
        void AddDifference<T>(long parentItemId, T diff, Dictionary<long, List<T>> diffsByParent)
        {
            List<T> diffsByParentId;
            if (!diffsByParent.TryGetValue(parentItemId, out diffsByParentId))
            {
                diffsByParentId = new List<T>();
                diffsByParent.Add(parentItemId, diffsByParentId);
            }
            diffsByParentId.Add(diff);
        }

        Dictionary<long, List<DiffMoved>> mMovesBySrcParentId;
        Dictionary<long, List<DiffMoved>> mMovesByDstParentId;
        Dictionary<long, List<DiffChanged>> mAddsByParentId;
        Dictionary<object, DiffChanged> mAddsByItemId;
    }
}
