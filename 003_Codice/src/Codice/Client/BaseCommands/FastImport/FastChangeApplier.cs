/*
 * Applies the changes of one imported commit to the server tree and the tree operations, adding
 * merge-aware handling on top of ChangeApplier. ApplyChanges stores the commit's merge changeset
 * ids and hands the change list to the base class, which calls back into ApplyChange and the
 * overridden ApplyModified and ApplyAdded. When merge ids are present, a modified or added file is
 * matched against the same path in each merge tree. If the content matches by blob revision id or
 * by hash, the merged revision is copied in and no data is uploaded. Copied item ids go into a
 * lazily built checker so one item is not placed twice, and missing parent directories are copied
 * from a merge tree when possible or added as new local items.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.FastCommon;
using Codice.Client.BaseCommands.Import;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.WorkspaceServer.Tree;
using Codice.Utils;

namespace Codice.Client.BaseCommands.FastImport
{
    class FastChangeApplier: ChangeApplier
    {
        /// <summary>
        /// Supplies the fixed hash that GetFileHash stores for a zero-size blob, so an empty blob
        /// never has to be written to disk to be hashed.
        /// </summary>
        static class NoDataHash
        {
            internal static HashInfo ForAlgorithm(HashAlgorithmType hashAlgorithmType)
            {
                // Only Md5 and Sha1 are supported; any other algorithm throws ArgumentException,
                // which escapes GetFileHash for zero-size blobs.
                switch(hashAlgorithmType)
                {
                    case HashAlgorithmType.Md5:
                        return new HashInfo(hashAlgorithmType, NO_DATA_MD5);
                    case HashAlgorithmType.Sha1:
                        return new HashInfo(hashAlgorithmType, NO_DATA_SHA1);
                    default:
                        throw new System.ArgumentException("Unsupported hash algorithm for NoData hash", "hashAlgorithmType");
                }
            }

            static readonly byte[] NO_DATA_MD5 = {
                0xd4, 0x1d, 0x8c, 0xd9, 0x8f, 0x00, 0xb2, 0x04, 0xe9, 0x80, 0x09, 0x98, 0xec, 0xf8, 0x42, 0x7e
            };

            static readonly byte[] NO_DATA_SHA1 = {
                0xda, 0x39, 0xa3, 0xee, 0x5e, 0x6b, 0x4b, 0x0d, 0x32, 0x55, 0xbf, 0xef, 0x95, 0x60, 0x18, 0x90, 0xaf, 0xd8, 0x07, 0x09
            };
        }

        /// <summary>
        /// The blob collection, hash algorithm and reader are used only when matching files against
        /// merge trees, where a blob hash may have to be computed from the import file.
        /// </summary>
        internal FastChangeApplier(
            ImportTreeOperations treeOps,
            ServerTree serverTree,
            TreeLoader treeLoader,
            BlobCollection blobCollection,
            HashAlgorithmType hashAlgorithmType,
            ImportFileReader reader)
            : base(treeOps, serverTree, treeLoader)
        {
            mBlobCollection = blobCollection;
            mHashAlgorithmType = hashAlgorithmType;
            mReader = reader;
        }

        /// <summary>
        /// Per-commit entry point: merges may be null, which sends ApplyModified and ApplyAdded
        /// down the plain checkout and add paths. The array is kept in a field because the base
        /// class drives the per-change callbacks.
        /// </summary>
        internal void ApplyChanges(
            Commit c,
            long[] merges)
        {
            mMerges = merges;

            // A null Changes collection yields an empty list rather than failing.
            List<Commit.Change> changes = new List<Commit.Change>();

            if (c.Changes != null)
            {
                foreach (Commit.Change change in c.Changes)
                    changes.Add(change);
            }

            ApplyChanges(changes, c.CsetMark.ToString());
        }

        /// <summary>
        /// Dispatches on runtime type in the order ModifiedContent, Deleted, Renamed, Copied; a
        /// change of any other type is silently ignored.
        /// </summary>
        protected override void ApplyChange(Commit.Change change)
        {
            if (change is Commit.ModifiedContent)
            {
                ApplyModified(change as Commit.ModifiedContent);
                return;
            }

            if (change is Commit.Deleted)
            {
                ApplyDeleted(change as Commit.Deleted);
                return;
            }

            if (change is Commit.Renamed)
            {
                ApplyRenamed(change as Commit.Renamed);
                return;
            }

            if (change is ImportCommit.Copied)
            {
                ApplyCopied(change as ImportCommit.Copied);
            }
        }

        /// <summary>
        /// Falls back to the copy destination when the base class finds no path, so a copy into a
        /// directory that does not exist yet still gets its parents created; anything else with no
        /// base path yields the empty string.
        /// </summary>
        protected override string GetPathForMissingParents(
            Commit.Change change)
        {
            string result = base.GetPathForMissingParents(change);

            if (!string.IsNullOrEmpty(result))
                return result;

            if (change is ImportCommit.Copied)
                return ((ImportCommit.Copied)change).DstPath;

            return string.Empty;
        }

        /// <summary>
        /// The path is resolved through GetPath before the lookup so the server tree, the merge
        /// trees and later steps all see the same path. If the base handling of the loaded node
        /// does not finish the change, a commit without merges does a normal checkout; with merges,
        /// only ImportCommit.ModifiedContent is matched against the merge trees and any other kind
        /// is left untouched.
        /// </summary>
        protected override void ApplyModified(Commit.ModifiedContent m)
        {
            m.Path = GetPath(m.Path);
            TreeNode loaded = mServerTree.Find(m.Path);

            if (ProcessModifiedBasedOnLoaded(m, loaded))
                return;

            if (mMerges == null)
            {
                ProcessNormalCheckout(m);
                return;
            }

            if (!(m is ImportCommit.ModifiedContent))
                return;

            ProcessMergeCandidatedForModified(
                (ImportCommit.ModifiedContent)m, loaded);
        }

        /// <summary>
        /// Same split as ApplyModified: no merges means a normal add, while merges mean trying to
        /// reuse a revision from a merge parent, and non-import modified content is skipped.
        /// </summary>
        protected override void ApplyAdded(Commit.ModifiedContent m)
        {
            if (mMerges == null)
            {
                ProcessNormalAdd(m);
                return;
            }

            if (!(m is ImportCommit.ModifiedContent))
                return;

            ProcessMergeCandidatesForAdded((ImportCommit.ModifiedContent)m);
        }

        /// <summary>
        /// Both ends of the copy are resolved through GetPath before the destination is looked up.
        /// </summary>
        void ApplyCopied(ImportCommit.Copied copied)
        {
            copied.SrcPath = GetPath(copied.SrcPath);
            copied.DstPath = GetPath(copied.DstPath);

            // This can happen setting the mark master as the main branch when
            // a master branch is difined as master and also with main
            if (mServerTree.Find(copied.DstPath) != null)
            {
                DoApplyDeleted(copied.DstPath);
            }

            ProcessAdded(copied);

            mChangesToApply++;
        }

        /// <summary>
        /// Tries each merge in array order and stops at the first whose node at this path is the
        /// same item as the loaded one and whose content matches the new blob. A match records the
        /// merged revision as a copy instead of uploading the file; no match, or a missing blob,
        /// falls back to ProcessNormalCheckout.
        /// </summary>
        void ProcessMergeCandidatedForModified(
            ImportCommit.ModifiedContent m,
            TreeNode loaded)
        {
            foreach (long merge in mMerges)
            {
                ServerTree mergeServerTree = GetServerTree(merge);
                TreeNode mergeNode = mergeServerTree.Find(m.Path);

                if (mergeNode == null)
                    continue;

                // A missing blob ends the search for every remaining merge, not just this one, and
                // leads straight to the normal checkout.
                Blob blob = mBlobCollection.GetBlob(m.Blob);

                if (blob == null)
                {
                    mLog.WarnFormat(
                        "Didn't find blob for {0}. cset mark: {1}",
                        m.Path,
                        mCsetId);

                    break;
                }

                // When the loaded node has revision info, only a merge node of the same item id
                // qualifies; without revision info any merge node at the path is considered.
                if (loaded.RevInfo != null)
                {
                    if (loaded.RevInfo.ItemId != mergeNode.RevInfo.ItemId)
                        continue;
                }

                // The cheap check runs first: a blob already known to hold this revision id skips
                // hashing; otherwise the blob hash is computed or reused and compared with the
                // merge revision's hash.
                if (blob.HasRevId(mergeNode.RevInfo.Id) ||
                    GetFileHash(m.Path, blob, mHashAlgorithmType).Equals(mergeNode.RevInfo.Hash))
                {
                    m.UploadData = false;

                    // If the loaded revision already is the merged one, the tree is left as is and
                    // the change is not counted.
                    if (loaded.RevInfo != null && loaded.RevInfo.Id == mergeNode.RevInfo.Id)
                    {
                        mLog.InfoFormat(
                            "Copy merge of {0} is discarded because revisions match. Cset mark: {1}, merge from cs:{2}",
                            m.Path, mCsetId, merge);
                        return;
                    }

                    SetRevisionAsCopied(m.Path, mergeNode.RevInfo, m.Chmod);

                    mTreeOps.FindInChanged(m.Path).ItemFSProtection = m.Chmod;

                    mChangesToApply++;
                    return;
                }
            }

            ProcessNormalCheckout(m);
        }

        /// <summary>
        /// For a new file, scans the merges for a node at the same path and keeps the most recently
        /// seen one as the candidate. If that item is already loaded elsewhere in the tree, the
        /// file is added as a brand-new item so one item is not used twice; if the content matches,
        /// the merged revision is copied without upload. With no candidate at all, a plain add is
        /// done.
        /// </summary>
        void ProcessMergeCandidatesForAdded(
            ImportCommit.ModifiedContent m)
        {
            RevisionInfo revisionToApply = null;
            long mergeOwner = -1;

            foreach (long merge in mMerges)
            {
                ServerTree mergeServerTree = GetServerTree(merge);
                TreeNode mergeNode = mergeServerTree.Find(m.Path);

                if (mergeNode == null)
                    continue;

                Blob blob = mBlobCollection.GetBlob(m.Blob);

                if (blob == null)
                {
                    mLog.WarnFormat(
                        "Didn't find blob for {0}. cset mark: {1}",
                        m.Path,
                        mCsetId);

                    break;
                }

                revisionToApply = mergeNode.RevInfo;
                mergeOwner = merge;

                // This check runs before the content comparison, so an already loaded item is
                // added as new even when its content would match.
                if (IsItemAlreadyLoaded(revisionToApply.ItemId))
                {
                    ProcessAdded(m);

                    mChangesToApply++;

                    mLog.WarnFormat(
                        "The item {0} is already loaded in the tree. It will be added as a new item. cset mark: {1}",
                        m.Path,
                        mCsetId);

                    return;
                }

                if (blob.HasRevId(revisionToApply.Id) ||
                    GetFileHash(m.Path, blob, mHashAlgorithmType).Equals(revisionToApply.Hash))
                {
                    m.UploadData = false;

                    ApplyCopyToAdded(m, revisionToApply, mergeOwner);

                    mChangesToApply++;

                    return;
                }
            }

            // Example: merges [5, 8] where only 8 has the path and its hash differs: the loop ends
            // holding 8's revision and owner 8, the revision is copied in and the path checked
            // out, and UploadData keeps its value.
            if (revisionToApply != null)
            {
                ApplyCopyToAdded(m, revisionToApply, mergeOwner);

                mTreeOps.Checkout(m.Path);

                mChangesToApply++;

                return;
            }

            ProcessAdded(m);

            mChangesToApply++;
        }

        /// <summary>
        /// Creates any missing parents first, preferring copies from the merge that owns the
        /// revision, then places the merged revision as a copy with the commit's mode.
        /// </summary>
        void ApplyCopyToAdded(
            ImportCommit.ModifiedContent m,
            RevisionInfo copyMergeCandidate,
            long merge)
        {
            AddParentPath(m.Path, merge);

            SetRevisionAsCopied(m.Path, copyMergeCandidate, m.Chmod);

            mTreeOps.FindInChanged(m.Path).ItemFSProtection = m.Chmod;
        }

        /// <summary>
        /// Parents that could not be copied from a merge become new local directories:
        /// AddInfoBuilder turns the paths into AddInfo entries, each gets a local add revision with
        /// a fresh local item id, and each is added to both trees.
        /// </summary>
        void AddParentPath(string path, long merge)
        {
            List<string> uploadParents = GetParentsToAdd(path, merge);

            ICheckItemAttributes emptyAttrChecker = new AttrChecker(null);

            List<AddInfo> addInfos = new AddInfoBuilder()
            {
                ItemAttributesChecker = emptyAttrChecker
            }.BuildAddInfos(
                uploadParents,
                new Codice.Client.Commands.AddOptions(),
                new List<ItemError>());

            foreach (AddInfo addInfo in addInfos)
            {
                string uploadPath = addInfo.Name;

                addInfo.RevInfo = LocalRevisionInfoBuilder.BuildLocalAddRevisionInfo(
                    RepId.Invalid, //we don't use it when applying the change
                    -1, //dir is being uploaded
                    GetLocalItemIdSequencer().GeItemId(),
                    addInfo.InitialRevisionType,
                    null);

                mTreeOps.Add(uploadPath, addInfo);
                // Adding to mServerTree as well lets later Find calls during this commit see the
                // new directory.
                mServerTree.Add(uploadPath, addInfo);
            }
        }

        /// <summary>
        /// A specific merge id restricts the search to that merge; -1 tries every merge in order
        /// and stops at the first one that supplies the directory.
        /// </summary>
        bool CopyMergeParent(
            string directory,
            long merge)
        {
            if (merge != -1)
                return CopyMergeDirectory(directory, merge);

            foreach (long m in mMerges)
            {
                if (CopyMergeDirectory(directory, m))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the directory from a merge only when it exists there, is a directory, and its
        /// item is not already loaded in the current tree. The merge tree is loaded through
        /// mTreeLoader on every call.
        /// </summary>
        bool CopyMergeDirectory(string directory, long merge)
        {
            ServerTree mergeServerTree =
                new ServerTree(mTreeLoader.LoadTree(merge));

            TreeNode directoryInMerge = mergeServerTree.Find(directory);

            if (directoryInMerge == null)
                return false;

            if (directoryInMerge.RevInfo.Type !=
                Codice.CM.Common.EnumRevisionType.enDirectory)
                return false;

            if (IsItemAlreadyLoaded(directoryInMerge.RevInfo.ItemId))
                return false;

            SetRevisionAsCopied(
                directory,
                directoryInMerge.RevInfo,
                directoryInMerge.ItemFSProtection);

            return true;
        }

        /// <summary>
        /// Walks the path from the root down, skipping the last segment, which is the file itself.
        /// Example: "/a/b/f.txt" splits into "", "a", "b", "f.txt", so i runs 1 to 2 and checks
        /// "/a" and then "/a/b".
        /// </summary>
        List<string> GetParentsToAdd(string path, long merge)
        {
            List<string> result = new List<string>();

            string directory = "/";

            string[] dirsFromPath =
                path.Split('/');

            for (int i = 1; i < dirsFromPath.Length - 1; i++)
            {
                directory = WorkspacePath.CombineCmPath(directory, dirsFromPath[i]);
                ProcessParentToAdd(directory, result, merge);
            }

            return result;
        }

        /// <summary>
        /// A parent that needs nothing is skipped; without merges it is always queued for adding;
        /// with merges, a copy from a merge is tried first and the directory is queued only if that
        /// fails.
        /// </summary>
        void ProcessParentToAdd(
            string directory,
            List<string> paths,
            long merge)
        {
            if (!NeedsParentToBeAdded(directory, paths))
                return;

            if (mMerges == null)
            {
                paths.Add(directory);
                return;
            }

            if (CopyMergeParent(directory, merge))
                return;

            paths.Add(directory);
        }

        /// <summary>
        /// The hash is cached on the blob: an existing hash is returned at once, a zero-size blob
        /// gets the fixed no-data hash without touching disk, and otherwise the blob is written to
        /// its temporary file from the import file and hashed. The finally block adds the elapsed
        /// ticks to the hash timer even when an exception escapes.
        /// </summary>
        HashInfo GetFileHash(string path, Blob b, HashAlgorithmType hashAlgorithmType)
        {
            int tsInit = System.Environment.TickCount;

            try
            {
                if (!b.Hash.IsEmpty) return b.Hash;

                if (b.Size == 0)
                {
                    b.Hash = NoDataHash.ForAlgorithm(hashAlgorithmType);

                    return b.Hash;
                }

                mReader.SaveBlobToFile(path, b);

                b.Hash = BaseServices.CalcHashInfo(b.TmpFile, false, hashAlgorithmType);

                return b.Hash;
            }
            finally
            {
                ImportTimers.Get().CalcHashTimer +=
                    System.Environment.TickCount - tsInit;
            }
        }

        /// <summary>
        /// Records the copy in the server tree, marks the item id as loaded so later merge matches
        /// and parent copies skip it, then records the copy in the tree operations.
        /// </summary>
        void SetRevisionAsCopied(
            string path,
            RevisionInfo revInfo,
            int fSProtection)
        {
            mServerTree.Copy(path, revInfo, fSProtection);
            AddItemAlreadyLoaded(revInfo.ItemId);
            mTreeOps.Copy(path, revInfo, fSProtection, null, -2);
        }

        bool IsItemAlreadyLoaded(long itemId)
        {
            return
                GetRepeatedItemIdChecker().IsItemAlreadyLoaded(itemId);
        }

        void AddItemAlreadyLoaded(long itemId)
        {
            GetRepeatedItemIdChecker().AddItemAlreadyLoaded(itemId);
        }

        /// <summary>
        /// Built on first use from the server tree root at that moment and reused afterwards.
        /// </summary>
        AlreadyLoadedItemChecker GetRepeatedItemIdChecker()
        {
            if (mRepeatedItemIdChecker == null)
            {
                mRepeatedItemIdChecker =
                    new AlreadyLoadedItemChecker(mServerTree.Root);
            }

            return mRepeatedItemIdChecker;
        }

        AlreadyLoadedItemChecker mRepeatedItemIdChecker;

        /// <summary>
        /// Merge changeset ids of the commit being applied, or null when it has none; replaced on
        /// every ApplyChanges call.
        /// </summary>
        long[] mMerges;

        readonly ImportFileReader mReader;
        readonly BlobCollection mBlobCollection;
        readonly HashAlgorithmType mHashAlgorithmType;

        static Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("fast-import");
    }
}
