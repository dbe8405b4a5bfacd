/*
 * Collects the commits reachable from branch heads and tags and records which reference each
 * commit belongs to. WalkReferences walks each head along first parents, then the queued non-first
 * (merge) parents, then the tags, then merges queued by the tag walks. Every walk stops at a
 * commit already in the shared cache, so each commit is cached once and keeps the reference of the
 * walk that reached it first. The ReferenceMapper built there stays readable afterwards.
 */
using System.Collections.Generic;

namespace Codice.Foreign
{
    public class CommitWalker
    {
        internal CommitWalker(LibGit2Sharp.PackDatabase database)
        {
            mAdapter = new LigGit2ObjectsAdapter(
                database);
        }

        public CommitWalker(ILibGit2ObjectsAdapter adapter)
        {
            mAdapter = adapter;
        }

        internal ReferenceMapper ReferenceMapper { get { return mReferenceMapper; } }

        public List<LibGit2Sharp.GitObject> WalkReferences(
            List<LibGit2Sharp.PktRef> heads,
            List<LibGit2Sharp.PktRef> tags,
            string gitMainBranchName)
        {
            // All walk state is rebuilt on each call, so results from an earlier call are
            // discarded.
            mReferenceMapper = new ReferenceMapper(heads, tags);
            mPendingMerges = new Queue<CommitWithReference>();
            mCommitCache = new Dictionary<string, LibGit2Sharp.GitObject>();

            foreach (LibGit2Sharp.PktRef reference in heads)
            {
                var isMainBranch = ReferenceMapper.IsMainBranch(
                    reference.Name,
                    gitMainBranchName);

                WalkReference(reference, isMainBranch);
            }

            WalkMerges();

            foreach (LibGit2Sharp.PktRef reference in tags)
            {
                WalkTag(reference);
            }

            WalkMerges();

            // The list follows dictionary enumeration order, not history order.
            return new List<LibGit2Sharp.GitObject>(mCommitCache.Values);
        }

        public string GetWalkedReference(string commit)
        {
            // Only valid after WalkReferences has run, since the mapper is created there.
            return mReferenceMapper.GetReference(commit);
        }

        void WalkReference(LibGit2Sharp.PktRef reference, bool bIsMain)
        {
            LibGit2Sharp.ObjectId commitId = reference.Id;

            // A head pointing at a commit already walked under an earlier head adds nothing.
            if (IsAlreadyProcessed(commitId))
                return;

            LibGit2Sharp.GitObject commit = GetCommit(commitId);

            while (commit != null)
            {
                if (IsAlreadyProcessed(commit.Id))
                    return;

                CacheCommit(commit);
                mReferenceMapper.MapCommitToReference(commit, reference);
                EnqueueMerges(commit, reference);
                commit = GetParentCommit(commit);

                // The test applies to the parent just reached, before it is cached. A non-main
                // branch stops when the mapper reports that parent as referenced by a head, while
                // the main branch keeps walking through it.
                if (mReferenceMapper.IsCommitReferencedByHead(commit) &&
                    !bIsMain)
                {
                    return;
                }
            }
        }

        void WalkTag(LibGit2Sharp.PktRef reference)
        {
            // A tag ref may point straight at a commit or at an annotated tag object whose target
            // is looked up as a commit; if neither resolves, the tag is ignored.
            LibGit2Sharp.GitObject tagCommit = GetCommit(reference.Id) ??
                GetTagAnnotationCommit(reference.Id);

            if (tagCommit == null)
                return;

            WalkNotHeadedCommit(tagCommit, reference, true);
        }

        void WalkMerges()
        {
            // The queue can grow while it drains, because walking a merge parent enqueues the
            // merge parents found along its own chain.
            while (mPendingMerges.Count > 0)
            {
                CommitWithReference mergeCommit = mPendingMerges.Dequeue();

                if (IsAlreadyProcessed(mergeCommit.Commit.Id))
                    continue;

                WalkNotHeadedCommit(
                    mergeCommit.Commit,
                    mergeCommit.Reference,
                    false);
            }
        }

        void WalkNotHeadedCommit(
            LibGit2Sharp.GitObject commit,
            LibGit2Sharp.PktRef reference,
            bool bUseCurrentReference)
        {
            List<LibGit2Sharp.GitObject> commits = new List<LibGit2Sharp.GitObject>();
            LibGit2Sharp.GitObject currentCommit = commit;

            while (currentCommit != null)
            {
                if (IsAlreadyProcessed(currentCommit.Id))
                    break;

                commits.Add(currentCommit);
                CacheCommit(currentCommit);
                EnqueueMerges(currentCommit, reference);
                currentCommit = GetParentCommit(currentCommit);
            }

            // Mapping waits until the walk ends so the commits can take the reference of the
            // commit where the chain joins walked history. Example: a chain M2 -> M1 joining at C,
            // already mapped to main, maps M2 and M1 to C's reference name. A tag walk, or a chain
            // that ends at a root, uses the given reference instead.
            if (bUseCurrentReference ||
                currentCommit == null)
            {
                MapCommitsToReference(commits, reference);
                return;
            }

            string currentReference = mReferenceMapper.GetReference(currentCommit.Sha);
            MapCommitsToReference(commits, currentReference);
        }

        void MapCommitsToReference(List<LibGit2Sharp.GitObject> commits, LibGit2Sharp.PktRef reference)
        {
            foreach (LibGit2Sharp.GitObject commit in commits)
            {
                mReferenceMapper.MapCommitToReference(commit, reference);
            }
        }

        void MapCommitsToReference(List<LibGit2Sharp.GitObject> commits, string refName)
        {
            foreach (LibGit2Sharp.GitObject commit in commits)
            {
                mReferenceMapper.MapCommitToReference(commit, refName);
            }
        }

        void CacheCommit(LibGit2Sharp.GitObject commit)
        {
            mCommitCache.Add(commit.Sha, commit);
        }

        bool IsAlreadyProcessed(LibGit2Sharp.ObjectId commit)
        {
            return mCommitCache.ContainsKey(commit.Sha);
        }

        LibGit2Sharp.GitObject GetCommit(LibGit2Sharp.ObjectId id)
        {
            return mAdapter.Lookup(id, LibGit2Sharp.GitObjectType.Commit);
        }

        LibGit2Sharp.GitObject GetTagAnnotationCommit(LibGit2Sharp.ObjectId id)
        {
            var tagAnnotation =
                mAdapter.Lookup(id, LibGit2Sharp.GitObjectType.Tag) as LibGit2Sharp.TagAnnotation;

            if (tagAnnotation == null)
                return null;

            return GetCommit(tagAnnotation.Target.Id);
        }

        LibGit2Sharp.GitObject GetParentCommit(LibGit2Sharp.GitObject commit)
        {
            // Only the first parent is followed; the other parents are queued by EnqueueMerges.
            foreach (LibGit2Sharp.ObjectId parentId in
                mAdapter.GetCommitParentIds(commit))
                return GetCommit(parentId);

            return null;
        }

        void EnqueueMerges(LibGit2Sharp.GitObject commit, LibGit2Sharp.PktRef reference)
        {
            if (commit == null)
                return;

            bool first = true;
            foreach (LibGit2Sharp.ObjectId parentId in
                mAdapter.GetCommitParentIds(commit))
            {
                // The first parent is skipped because the calling walk follows it itself.
                if (first)
                {
                    first = false;
                    continue;
                }

                if (IsAlreadyProcessed(parentId))
                {
                    continue;
                }

                LibGit2Sharp.GitObject parentCommit = GetCommit(parentId);

                // Parents the adapter cannot return as commits are left out of the walk.
                if (parentCommit == null)
                {
                    continue;
                }

                // The merge parent carries the reference of the walk that found it; that reference
                // is used only if its chain reaches a root without joining walked history.
                mPendingMerges.Enqueue(new CommitWithReference(
                    parentCommit, reference));
            }
        }

        internal class CommitWithReference
        {
            internal LibGit2Sharp.GitObject Commit;
            internal LibGit2Sharp.PktRef Reference;

            internal CommitWithReference(
                LibGit2Sharp.GitObject commit,
                LibGit2Sharp.PktRef reference)
            {
                Commit = commit;
                Reference = reference;
            }
        }

        Dictionary<string, LibGit2Sharp.GitObject> mCommitCache;
        Queue<CommitWithReference> mPendingMerges;

        ReferenceMapper mReferenceMapper;

        ILibGit2ObjectsAdapter mAdapter;
    }
}
