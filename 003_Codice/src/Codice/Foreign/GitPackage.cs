/*
 * Reads commits and references from a Git remote and a local pack database. ReadPackage moves the
 * main branch head to the front and walks commits with CommitWalker, keeping its ReferenceMapper
 * for GetReferenceName. It then wraps the commits in a CommitList and records which heads point
 * into it. The other members look objects up by sha in the database set by the constructor or
 * SetDatabase, or list the remote's heads and tags.
 */
using System.Collections.Generic;

namespace Codice.Foreign
{
    public partial class GitPackage
    {
        internal LibGit2Sharp.RemoteConnection GitRemote { get { return mReferences.GitRemote; } }

        public GitPackage(LibGit2Sharp.PackDatabase database)
        {
            mDatabase = database;
            mStatusContainer = new StatusContainer();
        }

        internal GitPackage(
            string serverUri,
            StatusContainer statusContainer,
            string user,
            string password)
        {
            mReferences = new GitReferences(serverUri, user, password);
            mStatusContainer = statusContainer;
        }

        internal void Initialize()
        {
            mReferences.Initialize();
        }

        internal void SetDatabase(LibGit2Sharp.PackDatabase database)
        {
            mDatabase = database;
        }

        internal CommitList ReadPackage(string gitMainBranchName)
        {
            return ReadPackage(
                mReferences.GetHeads(),
                mReferences.GetTags(),
                gitMainBranchName);
        }

        public CommitList ReadPackage(List<LibGit2Sharp.PktRef> heads,
            List<LibGit2Sharp.PktRef> tags,
            string gitMainBranchName)
        {
            // Without a database the result is empty and the heads to update are left unchanged.
            if (mDatabase == null)
                return new CommitList(new List<LibGit2Sharp.Commit>());

            CommitWalker commitWalker = new CommitWalker(mDatabase);

            // Moves the first main branch head to index 0, changing the caller's list.
            // WalkReferences therefore walks it first, and its first-parent chain is mapped to it
            // before any other head can claim those commits.
            for (int i = 0; i < heads.Count; i++)
            {
                LibGit2Sharp.PktRef head = heads[i];

                if (IsRootReference(head, gitMainBranchName))
                {
                    heads.RemoveAt(i);
                    heads.Insert(0, head);
                    break;
                }
            }

            List<LibGit2Sharp.GitObject> commits = commitWalker.WalkReferences(
                heads,
                tags,
                gitMainBranchName);

            // Kept so GetReferenceName can answer after the walk; before any walk it is null.
            mReferenceMapping = commitWalker.ReferenceMapper;

            // Objects that are not Commit instances become null entries here.
            List<LibGit2Sharp.Commit> gitCommits = commits.ConvertAll(GitObject2Commit);

            CommitList list = new CommitList(gitCommits);

            // Computed from the reordered list, so the main branch, when present, comes first.
            mNewHeads = CalculateNewHeads(list, heads);

            return list;
        }

        internal IList<ForeignReference> GetHeadsToUpdate()
        {
            return mNewHeads;
        }

        internal ForeignReferences GetReferences()
        {
            ForeignReferences result = new ForeignReferences();

            result.Heads = new List<ForeignReference>();

            foreach (LibGit2Sharp.PktRef head in mReferences.GetHeads())
            {
                AddHead(result, head);
            }

            result.Tags = new List<ForeignReference>();

            foreach (LibGit2Sharp.PktRef tag in mReferences.GetTags())
            {
                AddTag(result, tag);
            }

            return result;
        }

        static void AddHead(
            ForeignReferences result,
            LibGit2Sharp.PktRef reference)
        {
            ForeignReference foreignReference = new ForeignReference(
                                    ReferenceMapper.GetHeadName(reference.Name),
                                    reference.Id.Sha);

            AddReference(foreignReference, result.Heads, false);
        }

        static void AddTag(
            ForeignReferences result,
            LibGit2Sharp.PktRef reference)
        {
            ForeignReference foreignReference = new ForeignReference(
                                ReferenceMapper.GetTagName(reference.Name),
                                reference.Id.Sha);

            AddReference(foreignReference, result.Tags, true);
        }

        static void AddReference(
            ForeignReference reference,
            IList<ForeignReference> references,
            bool isTag)
        {
            // Duplicates are folded only when adjacent: each reference is compared with the last
            // one added.
            if (references.Count == 0)
            {
                references.Add(reference);
                return;
            }

            ForeignReference previousReference = references[references.Count - 1];

            if (previousReference.Name != reference.Name)
            {
                references.Add(reference);
                return;
            }

            // For a repeated tag name both revisions are kept. Example: tag v1 at A followed by v1
            // at B becomes one TagObjectReference named v1 holding A then B. A repeated head name
            // simply replaces the earlier entry.
            if (isTag)
            {
                reference = new TagObjectReference(
                    reference.Name,
                    previousReference.Revision,
                    reference.Revision);
            }

            references[references.Count - 1] = reference;
        }

        internal string GetReferenceName(string rev)
        {
            return mReferenceMapping.GetReference(rev);
        }

        internal LibGit2Sharp.Commit GetCommit(string sha)
        {
            return GetObject<LibGit2Sharp.Commit>(sha, LibGit2Sharp.GitObjectType.Commit);
        }

        internal LibGit2Sharp.TagAnnotation GetTagAnnotation(string sha)
        {
            return GetObject<LibGit2Sharp.TagAnnotation>(sha, LibGit2Sharp.GitObjectType.Tag);
        }

        T GetObject<T>(string sha, LibGit2Sharp.GitObjectType type)
            where T : LibGit2Sharp.GitObject
        {
            // Null or NO_REVISION gives null without touching the database; an object of another
            // type also yields null through the cast.
            if (sha == null || sha == ForeignRevision.NO_REVISION)
                return null;

            return mDatabase.Lookup(new LibGit2Sharp.ObjectId(sha), type) as T;
        }

        internal LibGit2Sharp.Blob GetBlob(string sha)
        {
            if (sha == null || sha == ForeignRevision.NO_REVISION)
                return null;

            return mDatabase.Lookup(new LibGit2Sharp.ObjectId(sha), LibGit2Sharp.GitObjectType.Blob)
                    as LibGit2Sharp.Blob;
        }

        internal bool IsReference(string sha)
        {
            if (sha == null || sha == ForeignRevision.NO_REVISION)
                return false;

            // An object the local database lacks counts as a reference.
            return !mDatabase.Contains(new LibGit2Sharp.ObjectId(sha));
        }

        internal void Dispose()
        {
            // Either part may be absent, depending on the constructor used and whether SetDatabase
            // ran, so each is checked before disposing.
            if (mReferences != null)
                mReferences.Dispose();

            if (mDatabase == null)
                return;

            mDatabase.Dispose();
        }

        IList<ForeignReference> CalculateNewHeads(
            CommitList commits, List<LibGit2Sharp.PktRef> heads)
        {
            List<ForeignReference> newReferences = new List<ForeignReference>();

            foreach (LibGit2Sharp.PktRef head in heads)
            {
                // Only heads whose commit was walked into the list are reported.
                if (commits.IsDiscardableCommit(head.Id))
                    continue;

                string name = ReferenceMapper.GetHeadName(head.Name);

                newReferences.Add(new ForeignReference(name, head.Id.Sha));
            }

            return newReferences;
        }

        LibGit2Sharp.Commit GitObject2Commit(LibGit2Sharp.GitObject obj)
        {
            return obj as LibGit2Sharp.Commit;
        }

        static bool IsRootReference(LibGit2Sharp.PktRef reference, string gitMainBranchName)
        {
            return ReferenceMapper.IsMainBranch(reference.Name, gitMainBranchName);
        }

        GitReferences mReferences;
        LibGit2Sharp.PackDatabase mDatabase;

        ReferenceMapper mReferenceMapping;
        StatusContainer mStatusContainer;
        /// <summary>
        /// Starts empty so GetHeadsToUpdate returns an empty list before ReadPackage runs.
        /// </summary>
        IList<ForeignReference> mNewHeads = new List<ForeignReference>();
    }
}
