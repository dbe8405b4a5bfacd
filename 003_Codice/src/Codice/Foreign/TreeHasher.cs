/*
 * Walks a directory tree depth first, building blob and tree objects bottom up and writing each
 * new id back into its node's revision. This means a parent tree is always built from its
 * children's fresh ids. References to existing objects, and links, are left as they are, but
 * references must already have a revision. Each new id is appended to the caller's list and, when
 * a pack builder was given, inserted into it. With LFS handling on, matching files become pointer
 * blobs and are queued for GetAndCleanPendingLfsBlobsToUpload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

using LibGit2Sharp;

using Codice.LogWrapper;
using Codice.Foreign.Git.Lfs;
using PackBuilder = LibGit2Sharp.ExportPackBuilder;

namespace Codice.Foreign
{
    public class TreeHasher
    {
        public TreeHasher(
            BlobBuilder blobBuilder, TreeBuilder treeBuilder, PackBuilder packBuilder, bool bHandleGitHubLfs)
        {
            mPackBuilder = packBuilder;
            mBlobBuilder = blobBuilder;
            mTreeBuilder = treeBuilder;
            mbHandleGitHubLfs = bHandleGitHubLfs;
        }

        internal List<BlobRequest> GetAndCleanPendingLfsBlobsToUpload()
        {
            // When nothing is pending, the live internal list is returned rather than a copy.
            if (mLfsBlobRequests.Count == 0)
                return mLfsBlobRequests;

            // Otherwise the caller gets a snapshot and the queue is emptied, so each request is
            // handed out once.
            var list = new List<BlobRequest>(mLfsBlobRequests);
            mLfsBlobRequests.Clear();

            return list;
        }

        internal void ProcessTree(
            TreeForeignNode tree)
        {
            ProcessTree(tree, new List<ObjectId>());
        }

        public void ProcessTree(
            TreeForeignNode tree,
            List<ObjectId> newShas)
        {
            CheckValidNode(tree);

            // A reference root is not rebuilt, and its existing revision stays.
            if (tree.IsReference)
                return;

            // Children come first because TreeBuilder reads each child's revision, which must be
            // updated before the parent's data is built. As a result, newShas lists children ahead
            // of their parent.
            ProcessChildren(tree, newShas);

            ObjectId treeObjectId = mTreeBuilder.Build(tree);
            newShas.Add(treeObjectId);
            if (mPackBuilder != null)
            {
                mLog.DebugFormat("{0} - tree", treeObjectId.Sha);
                mPackBuilder.Insert(treeObjectId, null);
            }

            tree.UpdateRevision(treeObjectId.Sha);
        }

        void ProcessChildren(
            TreeForeignNode tree,
            List<ObjectId> newShas)
        {
            if (tree.ChildrenCount == 0)
                return;

            foreach (TreeForeignNode child in tree.Children)
            {
                CheckValidNode(child);

                if (child.IsReference)
                    continue;

                // Links are neither hashed nor added to newShas; their existing revision goes
                // straight into the parent tree.
                if (child.IsLink)
                    continue;

                if (!child.IsDirectory)
                {
                    ObjectId blobObjectId = ProcessBlob((TreeForeignBlob)child);
                    newShas.Add(blobObjectId);
                    continue;
                }

                ProcessTree(child, newShas);
            }
        }

        ObjectId ProcessBlob(
            TreeForeignBlob blobNode)
        {
            ObjectId id = BuildBlob(blobNode);

            if (mPackBuilder != null)
            {
                mLog.DebugFormat("{0} - blob", id.Sha);
                mPackBuilder.Insert(id, null);
            }

            blobNode.UpdateRevision(id.Sha);

            return id;
        }

        ObjectId BuildBlob(TreeForeignBlob blobNode)
        {
            // lfs
            try
            {
                // The pointer path needs the file on disk to hash. A missing file falls through to
                // Build, which stores an empty blob.
                if (mbHandleGitHubLfs && File.Exists(blobNode.DiskPath) && LfsFilter.Matches(blobNode.Name))
                {
                    BlobRequest blobRequest = new BlobRequest{ Path = blobNode.DiskPath };

                    using (FileStream stream = File.OpenRead(blobNode.DiskPath))
                    {
                        blobRequest.Size = stream.Length;
                        // Oid is the SHA-256 of the file content and goes into the pointer text
                        // together with the size.
                        blobRequest.Oid = GitLfs.CalculateSha256Hash(stream);
                    }

                    mLog.DebugFormat("LFS blob: {0} - {1} bytes", blobNode.Name, blobRequest.Size);

                    mLfsBlobRequests.Add(blobRequest);

                    return mBlobBuilder.BuildLfsBlob(blobRequest.Oid, blobRequest.Size);
                }

                return mBlobBuilder.Build(blobNode.DiskPath, blobNode.Name);
            }
            catch (Exception ex)
            {
                string name = string.IsNullOrEmpty(blobNode.Name) ? "unknown_name" : blobNode.Name;
                mLog.ErrorFormat("The blob with name '{0}' cannot be processed. " +
                                 "Error: {1}", name, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
                // The bare throw rethrows the original exception with its stack after logging.
                throw;
            }
        }

        /// <summary>
        /// Only reference nodes are checked. One without a revision throws, since nothing would be
        /// built for it.
        /// </summary>
        void CheckValidNode(TreeForeignNode tree)
        {
            if (!tree.IsReference)
                return;

            if (!ForeignRevision.IsNullOrEmpty(tree.Revision))
                return;

            throw new ForeignSCMLocalizableException("BisyncReferenceWithoutSha");
        }

        static ILog mLog = LogManager.GetLogger("Git");

        BlobBuilder mBlobBuilder;
        TreeBuilder mTreeBuilder;
        PackBuilder mPackBuilder;
        bool mbHandleGitHubLfs;
        List<BlobRequest> mLfsBlobRequests = new List<BlobRequest>();
    }
}
