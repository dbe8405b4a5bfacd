/*
 * Exports commits one at a time into a pack. The constructor wires blob and tree builders, which
 * share one stream adapter and the repository's objects directory, into a TreeHasher that feeds
 * the shared pack builder. ExportCommit hashes the tree, builds the commit against the tree's
 * revision, inserts it into the pack and then uploads any LFS blobs queued during that tree pass.
 */
using System.Collections.Generic;
using System.IO;

using LibGit2Sharp;

using Codice.LogWrapper;
using Codice.Foreign.Git.Lfs;
using PackBuilder = LibGit2Sharp.ExportPackBuilder;

namespace Codice.Foreign
{
    public class CommitExporter
    {
        public PackBuilder PackBuilder { get { return mPackBuilder; } }

        public CommitExporter(Repository repository, GitLfs gitLfs)
        {
            string objectsPath = Path.Combine(repository.Info.Path, ObjectsDirectory);
            mPackBuilder = new PackBuilder(repository);
            mGitLfs = gitLfs;

            GitSyncStreamAdapter adapter = new GitSyncStreamAdapter();
            DiskObjectBuilder diskObjectBuilder = new DiskObjectBuilder(adapter, objectsPath);
            MemoryObjectBuilder memoryObjectBuilder = new MemoryObjectBuilder(adapter, objectsPath);

            BlobBuilder blobBuilder = new BlobBuilder(memoryObjectBuilder, diskObjectBuilder);
            TreeBuilder treeBuilder = new TreeBuilder(memoryObjectBuilder);

            // The last argument tells the hasher whether LFS is available; ExportCommit only
            // dereferences mGitLfs when the hasher hands back pending blobs.
            mTreeHasher = new TreeHasher(blobBuilder, treeBuilder, mPackBuilder, mGitLfs != null);
            mCommitBuilder = new CommitBuilder(memoryObjectBuilder);
        }

        public string ExportCommit(GitCommit commit, TreeForeignNode tree)
        {
            mTreeHasher.ProcessTree(tree);

            ObjectId commitHash = mCommitBuilder.Build(commit, tree.Revision);

            mLog.DebugFormat("{0} - commit", commitHash.Sha);
            mPackBuilder.Insert(commitHash, null);

            List<BlobRequest> lfsBlobs = mTreeHasher.GetAndCleanPendingLfsBlobsToUpload();

            // Uploads run after the commit is in the pack, and only when at least one LFS blob was
            // returned for this commit.
            if (lfsBlobs.Count > 0)
                mGitLfs.UploadBlobs(lfsBlobs);

            return commitHash.Sha;
        }

        readonly CommitBuilder mCommitBuilder;
        readonly TreeHasher mTreeHasher;
        readonly PackBuilder mPackBuilder;
        readonly GitLfs mGitLfs;

        const string ObjectsDirectory = "objects";

        static readonly ILog mLog = LogManager.GetLogger("Git");
    }
}
