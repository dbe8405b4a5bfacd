/*
 * Orders a fixed set of Git commits so each one is handed out only after its parents in the set.
 * The constructor indexes commits by sha, files each under its first parent as a child, and queues
 * the roots. NextCommit dequeues commits and requeues any whose in-set parents are unprocessed; on
 * success it queues the commit's first-parent children. Callers loop on HasMoreCommits and
 * NextCommit.
 */
using System.Collections.Generic;

using LibGit2Sharp;

using Codice.LogWrapper;

namespace Codice.Foreign
{
    public class CommitList
    {
        internal CommitList(List<Commit> commits)
        {
            InitializeCaches(commits);

            List<Commit> rootCommits = GetRootCommits(commits);
            foreach (Commit root in rootCommits)
                mPendingCommits.Enqueue(root);
        }

        internal Commit NextCommit()
        {
            // The starting count bounds the retries: with 2 pending commits that are both blocked,
            // faults reaches 3 and the method throws after three dequeues, each commit having been
            // tried. An empty queue makes Dequeue throw, so HasMoreCommits must be checked first.
            int pendings = mPendingCommits.Count;

            int faults = 0;
            do
            {
                Commit commit = mPendingCommits.Dequeue();
                if (CanBeProcessed(commit))
                {
                    mProcessedCommits.Add(commit.Sha, commit);
                    // Children are linked only by first parent, so a merge is queued either as a
                    // root or here. It then cycles in the queue until its other in-set parents are
                    // processed.
                    EnqueueChildren(commit);
                    return commit;
                }

                mPendingCommits.Enqueue(commit);
                faults++;
            }
            while (faults <= pendings);

            throw new ForeignSCMLocalizableException(
                "BisyncCommitsCannotBeProcessed");
        }

        internal bool HasMoreCommits()
        {
            return mPendingCommits.Count != 0;
        }

        internal bool IsDiscardableCommit(ObjectId id)
        {
            return !mCommitCache.ContainsKey(id.Sha);
        }

        bool CanBeProcessed(Commit commit)
        {
            if (!HasAnyDependency(commit))
                return true;

            // Parents outside the set never block; every in-set parent, first or not, must already
            // be processed.
            foreach (ObjectId parentId in commit.ParentIds)
            {
                if (IsDiscardableCommit(parentId))
                    continue;

                if (!IsAlreadyProcessed(parentId))
                    return false;
            }

            return true;
        }

        List<Commit> GetRootCommits(IList<Commit> commits)
        {
            List<Commit> result = new List<Commit>();

            foreach (Commit commit in commits)
            {
                if (!IsRootCommit(commit))
                    continue;

                result.Add(commit);
            }

            return result;
        }

        bool IsRootCommit(Commit commit)
        {
            if (commit.ParentsCount == 0)
                return true;

            // A commit whose first parent lies outside the set is a root even if another parent is
            // inside it; CanBeProcessed holds it back until that parent is done.
            ObjectId realParent = GetRealParent(commit);

            return !mCommitCache.ContainsKey(realParent.Sha);
        }

        bool HasAnyDependency(Commit commit)
        {
            if (commit.ParentsCount == 0)
                return false;

            foreach (ObjectId parentId in commit.ParentIds)
            {
                if (mCommitCache.ContainsKey(parentId.Sha))
                    return true;
            }

            return false;
        }

        bool IsAlreadyProcessed(ObjectId commitId)
        {
            return mProcessedCommits.ContainsKey(commitId.Sha);
        }

        void InitializeCaches(List<Commit> commits)
        {
            foreach (Commit commit in commits)
            {
                // Add throws on a duplicate sha, so each commit must appear once in the list.
                mCommitCache.Add(commit.Sha, commit);

                if (commit.ParentsCount == 0)
                    continue;

                ObjectId realParent = GetRealParent(commit);

                AddChildren(mChildren, realParent, commit);
            }
        }

        ObjectId GetRealParent(Commit commit)
        {
            // Returns the first parent id, or null when there are none; both callers check
            // ParentsCount first.
            foreach (ObjectId parentId in commit.ParentIds)
                return parentId;

            return null;
        }

        void AddChildren(
            Dictionary<string, object> childrenTable,
            ObjectId parent,
            Commit child)
        {
            object cachedChildren;

            childrenTable.TryGetValue(parent.Sha, out cachedChildren);

            // A lone child is stored as a bare Commit and switched to a List<Commit> when a second
            // child arrives; EnqueueChildren reads both shapes.
            if (cachedChildren == null)
            {
                childrenTable[parent.Sha] = child;
                return;
            }

            List<Commit> children;

            if (cachedChildren is Commit)
            {
                children = new List<Commit>();

                children.Add(cachedChildren as Commit);
                childrenTable[parent.Sha] = children;
            }
            else
            {
                children = cachedChildren as List<Commit>;
            }

            children.Add(child);
        }

        void EnqueueChildren(Commit commit)
        {
            object children = GetChildren(commit);

            if (children == null)
                return;

            if (children is Commit)
            {
                mPendingCommits.Enqueue(children as Commit);
                return;
            }

            foreach (Commit child in children as IList<Commit>)
                mPendingCommits.Enqueue(child);
        }

        object GetChildren(Commit commit)
        {
            object children;
            mChildren.TryGetValue(commit.Sha, out children);
            return children;
        }

        Queue<Commit> mPendingCommits = new Queue<Commit>();
        Dictionary<string, Commit> mProcessedCommits = new Dictionary<string, Commit>();

        Dictionary<string, Commit> mCommitCache = new Dictionary<string, Commit>();
        Dictionary<string, object> mChildren = new Dictionary<string, object>();
    }
}
