/*
 * Pulls history and content from a Git remote for synchronization. GetRevisions first has
 * PackageDownloader fetch a pack and hands its index to GitPackage as the object database. It then
 * reads the commits and turns each one into a GitCommit that carries its first parent, with any
 * further parents recorded as merges. Later calls use the same GitPackage to serve file contents,
 * trees whose submodule xlinks get URLs from .gitmodules, and annotated tag details; files that
 * are Git LFS pointers go through the LFS client when one is configured. The internal constructor
 * builds the package, downloader and optional LFS client from connection details, while the public
 * one only wraps a given package.
 */
using System;
using System.Collections.Generic;
using System.IO;

using LibGit2Sharp;
using LibGit2Sharp.Core;
using PlasticClientCore;

using Codice.LogWrapper;
using Codice.Foreign.Git.Submodules;
using Codice.Foreign.Git.Lfs;

using IBlob = LibGit2Sharp.Blob;
using GitCommitH = LibGit2Sharp.Commit;
using Submodule = Codice.Foreign.Git.Submodules.Submodule;
using ObjectDatabase = LibGit2Sharp.PackDatabase;

namespace Codice.Foreign
{
    public class GitPuller :
        IGitPuller,
        ICommitReferenceResolver,
        IRepositoryPuller
    {
        /// <summary>
        /// Wraps an existing package; no downloader or LFS client is created here, so mDownloader
        /// and mGitLfsDownloader stay null.
        /// </summary>
        public GitPuller(
            GitPackage package)
        {
            mPackage = package;
            mBlobBuffer = new byte[GitConstants.MAX_BUFFER_SIZE];
            mCommentBuilder = new ForeignPullChangesetCommentBuilder(
                TRACE_INFO_FORMAT, null, string.Empty, null);
        }

        internal GitPuller(
            string serverUri,
            string user,
            string password,
            IForeignChangesetProvider syncProvider,
            StatusContainer statusContainer,
            TraceInfo traceInfo,
            bool bUseGitLfs)
        {
            // The downloader receives the package's own remote object, so negotiation and the pack
            // download run over the same connection.
            mPackage = new GitPackage(
                serverUri, statusContainer, user, password);
            mDownloader = new PackageDownloader(
                mPackage.GitRemote,
                syncProvider,
                statusContainer);
            mBlobBuffer = new byte[GitConstants.MAX_BUFFER_SIZE];
            mCommentBuilder = new ForeignPullChangesetCommentBuilder(
                TRACE_INFO_FORMAT, null, serverUri, traceInfo);

            // The LFS client exists only when bUseGitLfs is set and GitLfs.IsValidUrlForGitLfs
            // accepts the server URL.
            if (bUseGitLfs && GitLfs.IsValidUrlForGitLfs(serverUri))
                mGitLfsDownloader = new GitLfs(serverUri, user, password, GitLfs.CommandType.Pull);
        }

        /// <summary>
        /// DownloadPackage must run before ReadPackage, because it installs the downloaded pack
        /// index as the package's object database; if no index was found, the database is left
        /// unchanged.
        /// </summary>
        public List<GitCommit> GetRevisions(
            string gitMainBranchName)
        {
            DownloadPackage();
            CommitList commitList = mPackage.ReadPackage(
                gitMainBranchName);

            return ProcessCommits(commitList);
        }

        /// <summary>
        /// Returns the file size. When the LFS client exists and the blob parses as an LFS pointer,
        /// the real object is downloaded straight to outputFile and the size declared in the
        /// pointer is returned; otherwise the blob's own bytes are copied to disk.
        /// </summary>
        public long GetFile(string blobSha, string outputFile)
        {
            IBlob blob = mPackage.GetBlob(blobSha);
            ParseGitLfsObject.Result data;
            if (mGitLfsDownloader != null && ((data = ParseGitLfsObject.Parse(blob)) != null))
            {
                BlobRequest blobRequest = new BlobRequest();
                blobRequest.Oid = data.Oid;
                blobRequest.Size = data.Size;
                blobRequest.Path = outputFile;

                mGitLfsDownloader.DownloadBlobs(new List<BlobRequest>{blobRequest});

                return blobRequest.Size;
            }
            return WriteBlobToDisk(blob, outputFile);
        }

        public TreeForeignNode GetForeignTree(string rev)
        {
            GitCommitH commit = mPackage.GetCommit(rev);
            // A tree id that the package reports as a reference yields a placeholder directory
            // node with an empty name, flagged as a reference, and the tree is not adapted.
            if (mPackage.IsReference(commit.TreeId.Sha)) {
                return new TreeForeignNode(
                    commit.TreeId.Sha, string.Empty, TreeForeignNode.Mode.Directory, true);
            }
            TreeForeignNode tree = mForeignNodeAdapter.Adapt(commit.Tree);
            // Xlink nodes in the adapted tree get their target URLs from the .gitmodules file
            // here.
            UpdateXlinks(tree);
            return tree;
        }

        /// <summary>
        /// Follows a chain of annotated tags until one targets a commit, so for tag T1 pointing at
        /// tag T2 pointing at commit C it returns C with T2's message and tagger. It returns null
        /// when any tag in the chain is missing or a target is neither a commit nor a tag. The
        /// timestamp is the tagger time in UTC ticks.
        /// </summary>
        public GitTagExtendedInfo GetTagExtendedInfo(string sha)
        {
            TagAnnotation tag = mPackage.GetTagAnnotation(sha);
            if (tag == null)
                return null;

            while (!(tag.Target is GitCommitH)) {
                if (!(tag.Target is TagAnnotation))
                    return null;

                tag = mPackage.GetTagAnnotation(tag.Target.Sha);
                if (tag == null) return null;
            }
            return new GitTagExtendedInfo(
                tag.Target.Sha,
                tag.Message,
                tag.Tagger.Name,
                tag.Tagger.When.UtcTicks);
        }

        public void UpdateGitLfsConfigUrl(string url)
        {
            mGitLfsDownloader.UpdateGitLfsConfigUrl(url);
        }

        /// <summary>
        /// Looks only at a .gitmodules entry directly under the given tree. A reference entry is
        /// removed from the tree; otherwise the file is parsed, and each submodule whose path
        /// resolves to an xlink node gets its URL; paths that don't resolve are skipped.
        /// </summary>
        void UpdateXlinks(TreeForeignNode tree)
        {
            TreeForeignNode gitModules = tree.GetChildByName(GITMODULES_FILE);

            if (gitModules == null) return;

            if (gitModules.IsReference)
            {
                tree.RemoveChild(gitModules);
            }
            else {
                IList<Submodule> submodules = SubmoduleParser.GetSubmodules(
                    mPackage.GetBlob(gitModules.Revision).ContentStream);

                foreach (Submodule submodule in submodules)
                {
                    TreeForeignXlink xlinkNode = GetSubmoduleNode(submodule.Path, tree);

                    if (xlinkNode == null) continue;

                    xlinkNode.UpdateTargetUrl(submodule.Url);
                }
            }
        }

        TreeForeignXlink GetSubmoduleNode(string path, TreeForeignNode tree)
        {
            if (string.IsNullOrEmpty(path)) return null;

            // RemoveEmptyEntries makes a path such as "lib//dep/" walk lib and then dep.
            string[] pathParts = path.Split(new char[] { GitConstants.PATH_SEPARATOR_CHAR },
                StringSplitOptions.RemoveEmptyEntries);

            TreeForeignNode currentNode = tree;

            for (int i = 0; i < pathParts.Length; i++)
            {
                currentNode = currentNode.GetChildByName(pathParts[i]);

                if (currentNode == null) return null;
            }

            // Null when the walk ends at a node that is not an xlink.
            return currentNode as TreeForeignXlink;
        }

        /// <summary>
        /// The downloader is null when the object was built through the public constructor, hence
        /// the check.
        /// </summary>
        public void Dispose()
        {
            if (mPackage != null)
                mPackage.Dispose();

            if (mDownloader == null) return;

            mDownloader.Dispose();
        }
        public string GetReferenceName(string rev) {
            return mPackage.GetReferenceName(rev);
        }
        public IList<ForeignReference> GetHeadsToUpdate()
        {
            return mPackage.GetHeadsToUpdate();
        }
        public ForeignReferences GetRepositoryReferences()
        {
            return mPackage.GetReferences();
        }
        /// <summary>
        /// Initializes the package and then logs the downloader callback statistics gathered so
        /// far.
        /// </summary>
        internal void Initialize() {
            mPackage.Initialize();
            LogCallBackInformation();
        }

        void DownloadPackage()
        {
            string indexFile = mDownloader.Download();

            if (indexFile == null)
            {
                mLog.ErrorFormat("The git downloader didn't retrieve any .idx file.");
                return;
            }

            mPackage.SetDatabase(new ObjectDatabase(indexFile));
        }

        /// <summary>
        /// Drains commitList in the order it yields commits. Root commits get
        /// ForeignRevision.NO_REVISION as their parent. The date is the committer's time in UTC,
        /// author and committer details are stored separately, and the comment comes from the
        /// builder, which receives the SHA and the message.
        /// </summary>
        public List<GitCommit> ProcessCommits(CommitList commitList)
        {
            List<GitCommit> commits = new List<GitCommit>();
            List<string> merges = new List<string>();
            while (commitList.HasMoreCommits())
            {
                GitCommitH commit = commitList.NextCommit();
                // The merges list is reused across iterations, so it has to be cleared before each
                // commit.
                merges.Clear();
                var parent = GetParentAndMerges(commit, commitList, merges);
                string parentCommitSha = ForeignRevision.NO_REVISION;

                if (parent != null)
                    parentCommitSha = parent.Sha;

                string comment = mCommentBuilder.GetComment(commit.Sha, commit.Message);
                GitCommit gitCommit = new GitCommit(
                    commit.Author.Name, comment, commit.Committer.When.UtcDateTime, commit.Sha, parentCommitSha);

                gitCommit.SetAuthorInfo(commit.Author.Name, commit.Author.Email, commit.Author.When);
                gitCommit.SetCommitterInfo(commit.Committer.Name, commit.Committer.Email, commit.Committer.When);

                foreach (string merge in merges) {
                    gitCommit.AddMerge(merge);
                }
                commits.Add(gitCommit);
            }
            return commits;
        }

        /// <summary>
        /// Splits parents by position: for parents [A, B, C] it returns A and appends B and C to
        /// merges; a commit with no parents returns null and adds nothing.
        /// </summary>
        static ObjectId GetParentAndMerges(GitCommitH commit, CommitList commitList, List<string> merges)
        {
            if (commit.ParentsCount == 0)
                return null;

            ObjectId parent = null;
            bool bFirstIteration = true;

            foreach (ObjectId parentId in commit.ParentIds)
            {
                if (bFirstIteration) {
                    parent = parentId;
                    bFirstIteration = false;
                } else {
                    merges.Add(parentId.Sha);
                }
            }
            return parent;
        }

        /// <summary>
        /// File.Create truncates an existing file. Every call on this instance copies through the
        /// same mBlobBuffer, so copies on one instance must not overlap.
        /// </summary>
        long WriteBlobToDisk(
            LibGit2Sharp.Blob blob,
            string outputFile)
        {
            using (Stream outStream = File.Create(outputFile))
            {
                Stream stream = blob.ContentStream;
                int numRead;

                while ((numRead = stream.Read(mBlobBuffer, 0, mBlobBuffer.Length)) > 0)
                {
                    outStream.Write(mBlobBuffer, 0, numRead);
                }
                // The stream was created empty, so its length equals the number of bytes copied.
                return outStream.Length;
            }
        }

        void LogCallBackInformation()
        {
            // TickCount deltas are in milliseconds, so dividing by 1000d logs seconds.
            mLogPerf.DebugFormat(
                "CallBack LookupRequest, time: {0}; calls: {1}{2}",
                mDownloader.LookupRequestInfo.TimeElapsed / 1000d,
                mDownloader.LookupRequestInfo.CallCount,
                Environment.NewLine);
            mLogPerf.DebugFormat(
                "CallBack RequestCommits, time: {0}; calls: {1}{2}",
                mDownloader.RequestsCommitsInfo.TimeElapsed / 1000d,
                mDownloader.RequestsCommitsInfo.CallCount,
                Environment.NewLine);
        }

        readonly ForeignNodeAdapter mForeignNodeAdapter = new ForeignNodeAdapter();
        /// <summary>
        /// Reusable copy buffer of GitConstants.MAX_BUFFER_SIZE bytes, allocated once per instance.
        /// </summary>
        readonly byte[] mBlobBuffer;
        readonly PackageDownloader mDownloader;
        readonly GitPackage mPackage;
        readonly ForeignPullChangesetCommentBuilder mCommentBuilder;
        readonly GitLfs mGitLfsDownloader;

        static readonly ILog mLogPerf = LogManager.GetLogger("sync-perf");
        static readonly ILog mLog = LogManager.GetLogger("GitPuller");
        const string TRACE_INFO_FORMAT = "Git commit:{1}@{2}";
        const string GITMODULES_FILE = ".gitmodules";
    }


}
