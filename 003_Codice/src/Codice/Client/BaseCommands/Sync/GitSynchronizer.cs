/*
 * Compares the branches and tags of a Plastic repository with those of a Git remote and works out
 * one SyncStatus. It then imports Git commits into Plastic or exports local changesets to Git.
 * CalculateChangestsToSynchronize must run first, because it fills mCsetsReference and mTagList,
 * which Pull, Push and PushInChunks read later. Push exports everything in one upload.
 * PushInChunks uses the ChunkedPush helpers to cut the work into chunks, growing a chunk until no
 * branch is left with two unmarked heads, and uploads each chunk with a new pusher. The nested
 * operation classes bind server-side handlers to the interfaces that the puller, tag and head
 * updaters call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Codice.Client.BaseCommands.Download;
using Codice.Client.BaseCommands.Import;
using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.BaseCommands.Sync.Pull.Trees;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Foreign;
using Codice.Foreign.Git;
using Codice.Foreign.Git.Lfs;
using Codice.CM.Interfaces;
using Codice.CM.Common.Checkin;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Tree;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// One instance carries the state of one sync run. The shared GitPuller is disposed when Pull
    /// ends, so the puller handed in cannot be used again afterwards.
    /// </summary>
    public class GitSynchronizer
    {
        /// <summary>
        /// Only stores its collaborators, and nothing is checked here. The puller passed in becomes
        /// owned by this instance, and Pull disposes it.
        /// </summary>
        internal GitSynchronizer(
            RepositoryInfo repInfo,
            Utils.HashAlgorithmType hashAlgorithmType,
            GitPuller foreignPuller,
            GitXlinkTranslator xlinkTranslator,
            GitBranchReferenceMapper branchReferenceMapper,
            GitRevisionStorage revisionStorage,
            SyncStorage storage,
            ICmdNotifier notifier,
            StatusContainer statusContainer,
            SyncCommit.PlasticOwnerType ownerType,
            DiffOptions diffOptions,
            string[] pathsToIgnore,
            bool bDontCheckMultiHead)
        {
            mRepInfo = repInfo;
            mHashAlgorithmType = hashAlgorithmType;
            mGitPuller = foreignPuller;
            mXlinkTranslator = xlinkTranslator;
            mBranchReferenceMapper = branchReferenceMapper;
            mRevisionStorage = revisionStorage;
            mSyncStorage = storage;
            mNotifier = notifier;
            mStatusContainer = statusContainer;
            mOwnerType = ownerType;
            mDiffOptions = diffOptions;
            mbDontCheckMultiHead = bDontCheckMultiHead;
            mPathsToIgnore = pathsToIgnore;
        }

        /// <summary>
        /// Maps the Git heads to Plastic branches, gets one status per branch, folds them into a
        /// single status and then lets tags decide when branches alone report Nothing. As side
        /// effects it sets mCsetsReference and mTagList. It throws CmClientException when branches
        /// have multiple heads, unless bDontCheckMultiHead was given. localChangesetsToPush is
        /// always assigned.
        /// </summary>
        public SyncStatus CalculateChangestsToSynchronize(
            ForeignReferences references,
            string gitMainBranchName,
            out List<GitCommit> remoteChangesetsToPull,
            out List<ChangesetInfo> localChangesetsToPush)
        {
            IList<BranchReferenceMap> branches =
                mBranchReferenceMapper.InitializeMappings(
                    references.Heads, gitMainBranchName);

            // The returned list is index-aligned with branches, because ProcessListOfStatus and
            // CheckMultipleHeads pair status[i] with branches[i].
            IList<SyncStatus> branchesStatus =
                GetBranchesStatus(branches, gitMainBranchName, out localChangesetsToPush);

            SyncStatus finalStatus = ProcessListOfStatus(branchesStatus, branches);

            // The pull list starts empty and stays empty for Nothing or Push. When commits are
            // fetched, the value can be null, because GetForeignChangesetsToPull passes a null
            // result through unchanged.
            remoteChangesetsToPull = new List<GitCommit>();

            TagStatusChecker statusChecker = new TagStatusChecker(
                mRepInfo, mSyncStorage, mNotifier);

            // Kept in a field so that Pull can later import the tags and Push can export the
            // markers.
            mTagList = statusChecker.CalculateTagStatus(references.Tags);

            // Tag information changes the result only when every branch reported Nothing. Any
            // branch status wins over tags.
            finalStatus = GetFinalStatusWithTagsInfo(finalStatus, mTagList);

            if (finalStatus == SyncStatus.Nothing)
                return finalStatus;

            // Any status other than Nothing and Push fetches the remote commit list, including
            // Conflict.
            if (finalStatus != SyncStatus.Push)
                remoteChangesetsToPull = GetForeignChangesetsToPull(
                    gitMainBranchName);

            return finalStatus;
        }

        /// <summary>
        /// Imports the given commits as Plastic changesets, then moves the branch heads, then pulls
        /// the tags. The order matters: heads and tags are set only after every commit has been
        /// checked in.
        /// </summary>
        public void Pull(
            List<GitCommit> commitsToPull)
        {
            GitBranchResolver branchResolver = new GitBranchResolver(
                mGitPuller, mBranchReferenceMapper);

            GitChangesetPuller changesetPuller = new GitChangesetPuller(
                mRepInfo,
                mHashAlgorithmType,
                mGitPuller,
                mXlinkTranslator,
                mRevisionStorage,
                mSyncStorage,
                branchResolver,
                new PlasticRevisionTreeRetrieverOperations(mRepInfo),
                new GitDataUploaderOperations(mRepInfo),
                new TreeLoaderOperations(mRepInfo),
                new GitCheckinCommit(mRepInfo),
                mDiffOptions,
                mStatusContainer,
                mOwnerType,
                mPathsToIgnore);

            // For git linux, take into account 
            // the case sensitive to checkin
            PathHelper.SetCaseInsensitive(false);
            // All the work that follows the case-sensitivity switch sits inside try, so the reset
            // and the puller disposal happen even when a checkin throws.
            try
            {
                changesetPuller.PullCommits(
                    commitsToPull,
                    new GitRevisionTreeMapper(mRevisionStorage));

                // Runs only after PullCommits has returned, so head updates see every commit
                // imported by this call.
                BranchHeadsUpdater.UpdateBranchHeads(mSyncStorage, mGitPuller,
                    mBranchReferenceMapper,
                    new BranchHeadsUpdaterOperations(mRepInfo));

                // mTagList is assigned only by CalculateChangestsToSynchronize, so calling Pull
                // without it imports commits and heads but skips all tags.
                if (mTagList == null)
                    return;

                // PossibleTagBranch entries are placed ahead of TagsToPull in the single list
                // handed to GetTagPuller.PullTags.
                List<ForeignReference> tagsToPull = new List<ForeignReference>();
                tagsToPull.AddRange(mTagList.PossibleTagBranch);
                tagsToPull.AddRange(mTagList.TagsToPull);

                GitTagPuller.PullTags(mSyncStorage, tagsToPull, mGitPuller,
                    new GitTagPullerOperations(mRepInfo));
            }
            finally
            {
                // The puller is disposed on success and on failure alike. After this point the
                // instance cannot pull again with it.
                mGitPuller.Dispose();

                PathHelper.ResetCaseInsensitive();
            }
        }

        /// <summary>
        /// Exports every local changeset and reference in one upload. It reads mCsetsReference and
        /// mTagList without null checks, so CalculateChangestsToSynchronize must have run first.
        /// </summary>
        public PushResult Push(List<ChangesetInfo> localChangesetsToPush)
        {
            // Disposes the factory's puller before the pusher is taken from the same factory.
            ForeignFactory.Get().GetGitPuller().Dispose();

            // Sets the LFS filter from the main branch's .gitattributes before any changeset is
            // exported.
            SetGitAttributesFilterForGitLfs(mRepInfo);

            GitPusher gitPusher = ForeignFactory.Get().GetGitPusher();

            GitChangesetExporter changesetExporter = new GitChangesetExporter(
                mRepInfo,
                gitPusher.CommitExporter,
                gitPusher.GitLfs,
                mXlinkTranslator,
                mRevisionStorage,
                mSyncStorage,
                mStatusContainer,
                mPathsToIgnore);

            try
            {
                // Maps each reference name to the head changeset id that branchStatusChecker
                // recorded for it.
                Dictionary<string, long> exportedHeads = new Dictionary<string, long>();

                foreach (KeyValuePair<string, BranchInfo> csetReference in mCsetsReference)
                    exportedHeads.Add(csetReference.Key, csetReference.Value.Changeset);

                IList<MergeLink> mergeLinks = MergeListRetriever.GetMergeList(
                    mRepInfo, localChangesetsToPush);

                changesetExporter.ExportChangesets(localChangesetsToPush, mergeLinks);

                List<ReferenceToPush> referencesToPush = new List<ReferenceToPush>();

                // Fills referencesToPush from exportedHeads. ExportTags then appends to the same
                // list, so branches and tags go up in one Upload call.
                changesetExporter.UpdateReferences(exportedHeads, referencesToPush);

                List<GitChangesetExporter.ExportedTag> exportedTags =
                    changesetExporter.ExportTags(mTagList.MarkersToPush, referencesToPush);

                // The keys of the returned dictionary are handed to both save calls below and are
                // copied into the result.
                Dictionary<string, string> rejectedReferences = gitPusher.Upload(referencesToPush);

                int savedTags = changesetExporter.SaveLocalTagReferences(exportedTags, rejectedReferences.Keys);

                List<GitChangesetExporter.ExportedBranch> exportedBranches =
                    new List<GitChangesetExporter.ExportedBranch>();
                foreach (KeyValuePair<string, BranchInfo> csetReference in mCsetsReference)
                    exportedBranches.Add(new GitChangesetExporter.ExportedBranch(
                        csetReference.Value.Id, csetReference.Key,
                        csetReference.Value.Changeset));

                int savedBranches = changesetExporter.SaveLocalBranchReferences(
                    mBranchReferenceMapper, exportedBranches, rejectedReferences.Keys);

                PushResult pushResult = new PushResult();
                pushResult.RejectedReferences = rejectedReferences;
                // True only when nothing at all was saved. For example, savedTags 0 and
                // savedBranches 0 gives true, while 0 and 2 gives false.
                pushResult.AllReferencesRejected = savedTags == 0 && savedBranches == 0 ? true : false;
                return pushResult;
            }
            finally
            {
                gitPusher.Dispose();
            }
        }

        /// <summary>
        /// Helpers for PushInChunks that build lookup tables once and then cut the shared
        /// ChangesetList into consecutive chunks.
        /// </summary>
        public static class ChunkedPush
        {
            /// <summary>
            /// Takes changesets from the shared cursor, chunkSize at a time. After each batch it
            /// recomputes the heads of everything taken so far and takes another batch while
            /// HasMultiheadBranch still reports true. For example, with chunkSize 100 it takes 100;
            /// if two heads share a branch it raises the limit to 200 and keeps going until the
            /// check passes or the list runs out. It then picks the reference name to push for each
            /// head.
            /// </summary>
            public static ChangesetList GetChangesetsInChunk(
                ChangesetList changesets,
                int chunkSize,
                IList<MergeLink> allMerges,
                Dictionary<long, string> refsByBranchId,
                Dictionary<long, List<BranchInfo>> branchesByChangeset,
                Dictionary<long, List<MarkerInfo>> tagsByChangeset,
                out Dictionary<string, long> headsToPush)
            {
                // The limit on the total chunk size grows by chunkSize on each pass. It is not
                // reset, so a chunk can be any multiple of chunkSize.
                int countUntilIncreaseChunkSize = chunkSize;

                List<ChangesetInfo> heads = new List<ChangesetInfo>();
                List<ChangesetInfo> changesetList = new List<ChangesetInfo>(chunkSize);

                do
                {
                    // Ending here keeps the heads of the previous pass. If nothing was left on the
                    // first pass, both heads and the chunk stay empty.
                    if (!changesets.HasMoreChangeset())
                    {
                        break;
                    }

                    while (changesetList.Count < countUntilIncreaseChunkSize
                        && changesets.HasMoreChangeset())
                        changesetList.Add(changesets.NextChangeset());

                    // Heads are recomputed over the whole chunk gathered so far, not only over the
                    // changesets just added.
                    heads = GetHeads(changesetList);

                    countUntilIncreaseChunkSize += chunkSize;
                }
                while (HasMultiheadBranch(heads, branchesByChangeset, tagsByChangeset));

                headsToPush = new Dictionary<string, long>();

                foreach (ChangesetInfo cs in heads)
                {
                    // A head that carries a tag gets no branch reference from this loop.
                    if (tagsByChangeset.ContainsKey(cs.ChangesetId))
                        continue;

                    // Throws if the head's branch has no reference in refsByBranchId.
                    string reference = GetReference(cs.BranchId, refsByBranchId);

                    // The indexer lets a later head on the same branch overwrite an earlier one,
                    // in the order the heads were found.
                    headsToPush[reference] = cs.ChangesetId;
                }

                // Also adds a reference for each branch whose recorded head changeset lies in this
                // chunk. Names already set by the loop above keep their value.
                foreach (ChangesetInfo changeset in changesetList)
                {
                    List<BranchInfo> branchesInChangeset;

                    if (!branchesByChangeset.TryGetValue(
                           changeset.ChangesetId, out branchesInChangeset))
                        continue;

                    foreach (BranchInfo branchInfo in branchesInChangeset)
                    {
                        string reference = GetReference(
                            branchInfo.Id, refsByBranchId);

                        if (headsToPush.ContainsKey(reference))
                            continue;

                        headsToPush[reference] = branchInfo.Changeset;
                    }
                }

                // The new list carries the whole merge list, not only the merges that touch this
                // chunk.
                return new ChangesetList(changesetList, allMerges);
            }

            /// <summary>
            /// Looks up the reference name for a branch id. It throws a plain Exception with the id
            /// when the name is absent, which stops the chunked push.
            /// </summary>
            static string GetReference(long brId, Dictionary<long, string> refsByBranchId)
            {
                string reference;

                if (refsByBranchId.TryGetValue(
                        brId, out reference))
                    return reference;

                throw new Exception(string.Format(
                    "The reference for branch id:{0} was not found", brId));
            }

            /// <summary>
            /// Groups tags by the changeset they mark. Several tags on one changeset share a list,
            /// in input order.
            /// </summary>
            public static Dictionary<long, List<MarkerInfo>> BuildTagsByChangeset(
                List<MarkerInfo> tags)
            {
                Dictionary<long, List<MarkerInfo>> result = new Dictionary<long, List<MarkerInfo>>();

                foreach (MarkerInfo tag in tags)
                {
                    List<MarkerInfo> tagList;
                    if (!result.TryGetValue(tag.Changeset, out tagList))
                    {
                        tagList = new List<MarkerInfo>();
                        result.Add(tag.Changeset, tagList);
                    }

                    tagList.Add(tag);
                }

                return result;
            }

            /// <summary>
            /// Groups branches by their head changeset, so several branches can share one entry.
            /// Presence in this map is what marks a changeset as a recorded branch head in the
            /// chunk checks.
            /// </summary>
            public static Dictionary<long, List<BranchInfo>> BuildBranchesByHeadChangeset(
                IEnumerable<BranchInfo> branches)
            {
                Dictionary<long, List<BranchInfo>> result = new Dictionary<long, List<BranchInfo>>();

                foreach (BranchInfo branch in branches)
                {
                    List<BranchInfo> branchList;
                    if (!result.TryGetValue(branch.Changeset, out branchList))
                    {
                        branchList = new List<BranchInfo>();
                        result.Add(branch.Changeset, branchList);
                    }

                    branchList.Add(branch);
                }

                return result;
            }

            /// <summary>
            /// Inverts the reference map to branch id to reference name. If two names point to the
            /// same BranchId, the one enumerated last wins.
            /// </summary>
            internal static Dictionary<long, string> BuildRefsByBranchId(
                Dictionary<string, BranchInfo> refs)
            {
                Dictionary<long, string> refsByBranchId = new Dictionary<long, string>();

                foreach (KeyValuePair<string, BranchInfo> entry in refs)
                    refsByBranchId[entry.Value.BranchId] = entry.Key;

                return refsByBranchId;
            }

            /// <summary>
            /// Collects the tags of every changeset in csets, in changeset order. A changeset that
            /// has no tags adds nothing.
            /// </summary>
            internal static List<MarkerInfo> GetInvolvedTags(IEnumerable<ChangesetInfo> csets,
                Dictionary<long, List<MarkerInfo>> tagsByCset)
            {
                List<MarkerInfo> involvedTags = new List<MarkerInfo>();

                foreach (ChangesetInfo cset in csets)
                {
                    List<MarkerInfo> csetTags;
                    if (!tagsByCset.TryGetValue(cset.ChangesetId, out csetTags))
                        continue;

                    involvedTags.AddRange(csetTags);
                }

                return involvedTags;
            }

            /// <summary>
            /// A head is a changeset in the set that has no child on its own branch in the set. For
            /// example, with A(br1) → B(br1) and A → C(br2), A has child B on br1, so it is not a
            /// head, while B and C are heads. Children that lie outside the set are unknown here,
            /// so an unfinished branch still shows its last changeset as a head.
            /// </summary>
            static List<ChangesetInfo> GetHeads(List<ChangesetInfo> csets)
            {
                Dictionary<long, List<ChangesetInfo>> csetsByParent = new Dictionary<long, List<ChangesetInfo>>();

                foreach (ChangesetInfo cs in csets)
                {
                    List<ChangesetInfo> childs;

                    if (!csetsByParent.TryGetValue(cs.ParentId, out childs))
                    {
                        childs = new List<ChangesetInfo>();
                        csetsByParent.Add(cs.ParentId, childs);
                    }

                    childs.Add(cs);
                }

                List<ChangesetInfo> heads = new List<ChangesetInfo>();
                foreach (ChangesetInfo cs in csets)
                {
                    List<ChangesetInfo> childs;
                    if (!csetsByParent.TryGetValue(cs.ChangesetId, out childs))
                    {
                        heads.Add(cs);
                        continue;
                    }

                    // a changeset with a child in its own branch is not a head
                    if (childs.Any(child => child.BranchId == cs.BranchId))
                        continue;

                    heads.Add(cs);
                }

                return heads;
            }

            /// <summary>
            /// Reports whether two heads share a BranchId. Heads that carry a tag or are a branch's
            /// recorded head are ignored. For example, heads X and Y on branch 5, both unmarked,
            /// give true and make GetChangesetsInChunk take more changesets.
            /// </summary>
            static bool HasMultiheadBranch(List<ChangesetInfo> heads,
                Dictionary<long, List<BranchInfo>> branchesByCset,
                Dictionary<long, List<MarkerInfo>> tagsByCset)
            {
                HashSet<long> set = new HashSet<long>();

                foreach (ChangesetInfo cs in heads)
                {
                    if (tagsByCset.ContainsKey(cs.ChangesetId) ||
                        branchesByCset.ContainsKey(cs.ChangesetId))
                        continue;

                    if (set.Contains(cs.BranchId))
                        return true;

                    set.Add(cs.BranchId);
                }

                return false;
            }
        }

        /// <summary>
        /// Pushes in a loop, one chunk at a time. Each pass takes a new pusher, exports the chunk,
        /// uploads its references and tags, saves the local references and runs postPushActions.
        /// Rejections are merged across chunks. AllReferencesRejected becomes true as soon as any
        /// single chunk saved neither a tag nor a branch. Like Push, it needs mTagList and
        /// mCsetsReference from CalculateChangestsToSynchronize.
        /// </summary>
        public PushResult PushInChunks(List<ChangesetInfo> localChangesetsToPush,
            int chunkSize, Action postPushActions)
        {
            ForeignFactory.Get().GetGitPuller().Dispose();

            SetGitAttributesFilterForGitLfs(mRepInfo);

            // Merge links are retrieved once for the whole set and shared by every chunk list.
            IList<MergeLink> allMerges = MergeListRetriever.GetMergeList(mRepInfo, localChangesetsToPush);

            ChangesetList changesets = new ChangesetList(localChangesetsToPush, allMerges);

            int totalChangesets = changesets.GetChangesetCount();

            // The lookup tables are built once and reused for every chunk, so they reflect the
            // state before the push started.
            Dictionary<long, List<MarkerInfo>> tagsByChangeset = ChunkedPush.BuildTagsByChangeset(mTagList.MarkersToPush);
            Dictionary<long, List<BranchInfo>> branchesByChangeset = ChunkedPush.BuildBranchesByHeadChangeset(mCsetsReference.Values);
            Dictionary<long, string> refsByBranchId = ChunkedPush.BuildRefsByBranchId(mCsetsReference);

            PushResult pushResult = new PushResult();
            pushResult.RejectedReferences = new Dictionary<string, string>();
            pushResult.AllReferencesRejected = false;

            // The one-based position of the first changeset of the next chunk, for progress
            // output. After a first chunk of 100 it becomes 101.
            int exportedChangesets = 1;
            // Each pass consumes changesets from the shared list through GetChangesetsInChunk, so
            // the loop ends once the list is used up.
            while (changesets.HasMoreChangeset())
            {
                // A fresh pusher is taken for each chunk and disposed in finally, so no pusher
                // outlives its chunk.
                GitPusher gitPusher = ForeignFactory.Get().GetNewGitPusher();

                GitChangesetExporter changesetExporter = new GitChangesetExporter(
                    mRepInfo,
                    gitPusher.CommitExporter,
                    gitPusher.GitLfs,
                    mXlinkTranslator,
                    mRevisionStorage,
                    mSyncStorage,
                    mStatusContainer,
                    mPathsToIgnore);

                try
                {
                    Dictionary<string, long> headsToPush;
                    ChangesetList changesetsInChunk = ChunkedPush.GetChangesetsInChunk(
                        changesets, chunkSize, allMerges, refsByBranchId,
                        branchesByChangeset, tagsByChangeset, out headsToPush);

                    // let the user how the process is going
                    changesetExporter.ExportChangesets(changesetsInChunk, exportedChangesets, totalChangesets);
                    exportedChangesets += changesetsInChunk.GetChangesetCount();

                    List<ReferenceToPush> referencesToPush = new List<ReferenceToPush>();
                    // Only the heads of this chunk are turned into references to push.
                    changesetExporter.UpdateReferences(headsToPush, referencesToPush);

                    // a marker always goes down with a changeset, in the case the changeset is created in the chunk,
                    // the tag must be there
                    // in the case the changeset is not there, the tag does not get up with it
                    List<MarkerInfo> tagsInvolved = ChunkedPush.GetInvolvedTags(changesetsInChunk.GetChangesetList(), tagsByChangeset);
                    List<GitChangesetExporter.ExportedTag> exportedTags = changesetExporter.ExportTags(tagsInvolved, referencesToPush);
                    Dictionary<string, string> rejectedReferences = gitPusher.Upload(referencesToPush);
                    int savedTags = changesetExporter.SaveLocalTagReferences(exportedTags, rejectedReferences.Keys);

                    List<GitChangesetExporter.ExportedBranch> exportedBranches =
                        new List<GitChangesetExporter.ExportedBranch>();
                    // Each key of headsToPush came from refsByBranchId, which was built from
                    // mCsetsReference, so this indexer finds an entry.
                    foreach (KeyValuePair<string, long> head in headsToPush)
                        exportedBranches.Add(new GitChangesetExporter.ExportedBranch(
                            mCsetsReference[head.Key].BranchId, head.Key, head.Value));

                    int savedBranches = changesetExporter.SaveLocalBranchReferences(
                        mBranchReferenceMapper, exportedBranches, rejectedReferences.Keys);

                    // Later chunks overwrite an earlier rejection for the same reference name.
                    foreach (KeyValuePair<string, string> pair in rejectedReferences)
                        pushResult.RejectedReferences[pair.Key] = pair.Value;

                    pushResult.AllReferencesRejected |= savedTags == 0 && savedBranches == 0 ? true : false;

                    // Runs after the chunk's references are saved and before its pusher is
                    // disposed. It is skipped for a chunk that threw.
                    postPushActions();
                }
                finally
                {
                    gitPusher.Dispose();
                }
            }

            return pushResult;
        }

        /// <summary>
        /// Reads /.gitattributes at the main branch head, downloads it to a temp file, hands that
        /// file to LfsFilter and then deletes the file. The method returns early when the main
        /// branch head is changeset 0 or the file is absent, leaving the filter untouched.
        /// </summary>
        static void SetGitAttributesFilterForGitLfs(RepositoryInfo repInfo)
        {
            BranchInfo mainBranch = CmConnection.Get()
                .GetBranchHandler(repInfo.Server).GetMainBranch(repInfo.Id);

            // With a main branch head of 0 there is no tree to look in.
            if (mainBranch.Changeset == 0)
                return;

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            TreeNode gitattributesNode = itemHandler.GetChangesetTree(repInfo.Id, mainBranch.Changeset,
                "/.gitattributes", TreeOptions.DontAllowPrune);

            if (gitattributesNode == null)
                return;

            string downloadDestination = BaseServices.GetTmpFilePath();
            FileDownloader downloader = new FileDownloader(
                ClientConfig.Get().GetDownloadPoolSize(), false, true, null);
            downloader.Download(repInfo.Server, repInfo.Id, gitattributesNode.RevInfo.Id,
                gitattributesNode.RevInfo.Size, gitattributesNode.RevInfo.Hash, gitattributesNode.RevInfo.Type,
                downloadDestination, itemHandler);
            downloader.DownloadAll();

            LfsFilter.SetLfsFilterFromFile(downloadDestination);

            File.Delete(downloadDestination);
        }

        /// <summary>
        /// Used only when branches say Nothing. Tags to pull are checked before markers to push, so
        /// pull wins. For example, one tag to pull and two markers to push give Pull. This method
        /// never returns PullAndPush.
        /// </summary>
        SyncStatus GetFinalStatusWithTagsInfo(
            SyncStatus branchesStatus, TagStatusList tagList)
        {
            if (branchesStatus != SyncStatus.Nothing)
                return branchesStatus;

            if (tagList.PossibleTagBranch.Count > 0)
                return SyncStatus.Pull;

            if (tagList.TagsToPull.Count > 0)
                return SyncStatus.Pull;

            if (tagList.MarkersToPush.Count > 0)
                return SyncStatus.Push;

            return branchesStatus;
        }

        /// <summary>
        /// Fetches the commits to import for the given main branch and logs each one. A null result
        /// is returned before any logging or timer update.
        /// </summary>
        List<GitCommit> GetForeignChangesetsToPull(
            string gitMainBranchName)
        {
            int beginTime = Environment.TickCount;

            List<GitCommit> commitsToPull = mGitPuller.GetRevisions(gitMainBranchName);

            if (commitsToPull == null)
                return commitsToPull;

            foreach (GitCommit commit in commitsToPull)
                ChangesLogger.LogPullChanges(commit.Revision, commit.Comment, null);

            SyncTimer.Get().UpdateTimer(SyncTimer.SyncTimerTypes.GetForeignChangesets,
                beginTime);

            return commitsToPull;
        }

        /// <summary>
        /// Checks, prints and counts each branch in order, adding Pull, Push and Conflict to the
        /// shared SyncResult and recording conflicting names. The multiple-head check then runs and
        /// may throw after the counters were updated. Only after that are the changesets to push
        /// and mCsetsReference taken from the checker, so an exception leaves mCsetsReference
        /// unset.
        /// </summary>
        IList<SyncStatus> GetBranchesStatus(
            IList<BranchReferenceMap> branches,
            string gitMainBranchName,
            out List<ChangesetInfo> changesetsToPush)
        {
            IList<SyncStatus> status = new List<SyncStatus>();

            BranchStatusPrinter branchStatusPrinter = new BranchStatusPrinter(
                mNotifier);

            BranchStatusChecker branchStatusChecker = new BranchStatusChecker(
                mRepInfo, mSyncStorage, mBranchReferenceMapper, mbDontCheckMultiHead);

            // The result object is shared through mStatusContainer, so the counts are seen by
            // whoever reads the container.
            SyncResult syncResult = mStatusContainer.Result;

            PrintBlankLine();

            for (int i = 0; i < branches.Count; i++)
            {
                SyncStatus branchStatus = branchStatusChecker.GetBranchStatus(
                    branches[i], gitMainBranchName);

                branchStatusPrinter.PrintBranchStatus(
                    branchStatus, branches[i]);

                status.Add(branchStatus);

                if (IsProcessed(branchStatus))
                    syncResult.Branches++;

                if (branchStatus == SyncStatus.Conflict)
                    syncResult.ConflictBranches.Add(branches[i].Reference.Name);
            }

            // When the check is disabled, MultipleHeads entries stay in the list, and
            // ProcessStatus leaves the global status unchanged for them.
            if (!mbDontCheckMultiHead)
                CheckMultipleHeads(status, branches);

            changesetsToPush = branchStatusChecker.GetCsetsToPush(mSyncStorage);
            // This is the only place mCsetsReference is assigned.
            mCsetsReference = branchStatusChecker.CsetsReference;

            return status;
        }

        /// <summary>
        /// Only Pull, Push and Conflict count as processed branches. Nothing and MultipleHeads do
        /// not.
        /// </summary>
        static bool IsProcessed(SyncStatus status)
        {
            return status == SyncStatus.Pull ||
                   status == SyncStatus.Push ||
                   status == SyncStatus.Conflict;
        }

        /// <summary>
        /// Joins the names of the branches whose status is MultipleHeads with ", " and throws if
        /// there is at least one. For example, branches a and b give "a, b" with the plural message
        /// key. A single branch uses the singular key.
        /// </summary>
        void CheckMultipleHeads(
            IList<SyncStatus> status,
            IList<BranchReferenceMap> branches)
        {
            StringBuilder branchNames = new StringBuilder();

            int multipleHeadsCount = 0;
            for (int j = 0; j < status.Count; j++)
            {
                if (status[j] != SyncStatus.MultipleHeads)
                    continue;

                multipleHeadsCount++;
                if (branchNames.Length > 0)
                    branchNames.Append(", ");
                branchNames.Append(branches[j].Branch.BranchName);
            }

            if (multipleHeadsCount == 0)
                return;

            if (multipleHeadsCount == 1)
                throw new CmClientException(
                    "SYNC_BRANCH_WITH_MULTIPLE_HEADS",
                    branchNames.ToString());

            throw new CmClientException(
                "SYNC_BRANCHES_WITH_MULTIPLE_HEADS",
                branchNames.ToString());
        }

        /// <summary>
        /// Folds the per-branch statuses from Nothing through ProcessStatus. The branches list is
        /// passed along index by index.
        /// </summary>
        SyncStatus ProcessListOfStatus(IList<SyncStatus> status, IList<BranchReferenceMap> branches)
        {
            SyncStatus globalStatus = SyncStatus.Nothing;

            for (int i = 0; i < status.Count; i++)
            {
                globalStatus = ProcessStatus(status[i], globalStatus, branches[i]);
            }

            return globalStatus;
        }

        /// <summary>
        /// Conflict is sticky once reached. Pull combined with Push in either order becomes
        /// PullAndPush. Any other status keeps the running value. For example, the sequence Push,
        /// Pull, Nothing gives Push, then PullAndPush, then PullAndPush.
        /// </summary>
        SyncStatus ProcessStatus(SyncStatus status, SyncStatus globalStatus,
           BranchReferenceMap map)
        {
            if (globalStatus == SyncStatus.Conflict)
                return SyncStatus.Conflict;

             switch (status)
            {
                case SyncStatus.Conflict:
                    return SyncStatus.Conflict;

                case SyncStatus.Pull:
                    return (globalStatus == SyncStatus.PullAndPush)
                        ? SyncStatus.PullAndPush
                        : globalStatus == SyncStatus.Push ? SyncStatus.PullAndPush : SyncStatus.Pull;

                case SyncStatus.Push:
                    return globalStatus == SyncStatus.PullAndPush
                        ? SyncStatus.PullAndPush
                        : globalStatus == SyncStatus.Pull ? SyncStatus.PullAndPush : SyncStatus.Push;
            }

            return globalStatus;
        }

        /// <summary>
        /// The notifier may be null, in which case nothing is printed.
        /// </summary>
        void PrintBlankLine()
        {
            if (mNotifier == null)
                return;

            mNotifier.NotifyMessage(string.Empty);
        }

        /// <summary>
        /// Binds the head updater's operations to the branch and item handlers of the repository's
        /// server. The handlers and the repository id are captured once, in the constructor.
        /// </summary>
        class BranchHeadsUpdaterOperations : BranchHeadsUpdater.IPlasticOperations
        {
            internal BranchHeadsUpdaterOperations(RepositoryInfo repInfo)
            {
                mBranchHandler = CmConnection.Get().GetBranchHandler(repInfo.Server);
                mItemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);
                mRepId = repInfo.Id;
            }

            BranchInfo BranchHeadsUpdater.IPlasticOperations.GetBranch(string brName)
            {
                return mBranchHandler.GetBranchInfoByName(mRepId, brName);
            }

            void BranchHeadsUpdater.IPlasticOperations.UpdateBranchHead(
                long branchId,
                long changesetId)
            {
                mBranchHandler.UpdateBranchHead(mRepId, branchId, changesetId);
            }

            List<ChangesetInfo> BranchHeadsUpdater.IPlasticOperations.GetNotMergedHeadsOnBranch(long branchId)
            {
                // The handler's result is copied into a new list for the caller.
                return new List<ChangesetInfo>(mItemHandler.GetNotMergedHeadsOnBranch(mRepId, branchId));
            }

            IBranchHandler mBranchHandler;
            IItemHandler mItemHandler;
            RepId mRepId;
        }

        /// <summary>
        /// Binds the tag puller's marker operations to the marker handler of the repository's
        /// server.
        /// </summary>
        class GitTagPullerOperations : GitTagPuller.IPlasticOperations
        {
            internal GitTagPullerOperations(RepositoryInfo repInfo)
            {
                mMarkerHandler = CmConnection.Get().GetMarkerHandler(repInfo.Server);
                mRepId = repInfo.Id;
            }

            MarkerInfo GitTagPuller.IPlasticOperations.GetMarker(string name)
            {
                return mMarkerHandler.GetMarkerInfoByName(mRepId, name);
            }

            void GitTagPuller.IPlasticOperations.MarkChangeset(long markerId, long csetId)
            {
                mMarkerHandler.MarkChangeset(mRepId, markerId, csetId);
            }

            /// <summary>
            /// Creates a marker with an empty comment and no timestamp.
            /// </summary>
            MarkerInfo GitTagPuller.IPlasticOperations.CreateMarker(string name, long csetId)
            {
                MarkerInfo tag = new MarkerInfo();
                tag.RepId = mRepId;
                tag.Name = name;
                tag.Changeset = csetId;
                tag.Comment = string.Empty;

                return mMarkerHandler.CreateMarker(mRepId, tag);
            }

            /// <summary>
            /// SetAuthor(owner, ...) is in effect only around the CreateMarker call. CleanAuthor
            /// runs in finally, even if creation throws.
            /// </summary>
            MarkerInfo GitTagPuller.IPlasticOperations.CreateMarker(
                string name, long csetId,
                string comment, ulong timestamp, string owner)
            {
                MarkerInfo tag = new MarkerInfo();
                tag.RepId = mRepId;
                tag.Name = name;
                tag.Changeset = csetId;
                tag.Comment = comment;

                Credentialization cred = new Credentialization();
                cred.SetAuthor(owner, string.Empty);
                try
                {
                    return mMarkerHandler.CreateMarker(mRepId, tag, timestamp);
                }
                finally
                {
                    cred.CleanAuthor();
                }
            }

            IMarkerHandler mMarkerHandler;
            RepId mRepId;
        }

        /// <summary>
        /// Binds the tree retriever to the item handler of the repository's server.
        /// </summary>
        class PlasticRevisionTreeRetrieverOperations : PlasticRevisionTreeRetriever.IPlasticOperations
        {
            internal PlasticRevisionTreeRetrieverOperations(
                RepositoryInfo repInfo)
            {
                mItemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);
                mRepId = repInfo.Id;
            }

            TreeNode PlasticRevisionTreeRetriever.IPlasticOperations
                .GetChangesetTreeForRevision(
                    long revId,
                    TreeOptions options)
            {
                return mItemHandler.GetChangesetTreeForRevision(
                    mRepId, revId, options);
            }

            IItemHandler mItemHandler;
            RepId mRepId;
        }

        class GitDataUploaderOperations : GitDataUploader.IPlasticOperations
        {
            internal GitDataUploaderOperations(RepositoryInfo repInfo)
            {
                mRepId = repInfo.Id;
                mItemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);
            }

            /// <summary>
            /// Each element of the handler's result is cast to long and copied into a new list.
            /// </summary>
            List<long> GitDataUploader.IPlasticOperations.GetNewRepositoryIds(
                int size)
            {
                return Enumerable.ToList(
                    Enumerable.Cast<long>(
                        mItemHandler.GetNewRepositoryIds(mRepId, size)));
            }

            RepId mRepId;
            IItemHandler mItemHandler;
        }

        /// <summary>
        /// Checks in imported commits through one CheckinImporter created per instance. One
        /// overload passes a changed-node tree, the other only a root revision id.
        /// ResetRepositoryDate uses a fresh item handler on each call.
        /// </summary>
        class GitCheckinCommit : GitChangesetPuller.IPlasticOperations
        {
            internal GitCheckinCommit(RepositoryInfo repInfo)
            {
                mRepInfo = repInfo;
                mCheckinImporter = new CheckinImporter(
                    repInfo,
                    CmConnection.Get().GetItemHandler(repInfo.Server),
                    CmConnection.Get().GetRepositoryHandler(repInfo.Server));
            }

            CheckInResult GitChangesetPuller.IPlasticOperations.Checkin(
                CheckinSource ciSource,
                ChangedNode changedNode,
                string commitId,
                long brId,
                string owner)
            {
                return mCheckinImporter.PerformCheckin(
                    ciSource, changedNode, commitId, brId, owner);
            }

            CheckInResult GitChangesetPuller.IPlasticOperations.Checkin(
                CheckinSource ciSource, long rootRevId, string commitId,
                long brId, string owner)
            {
                return mCheckinImporter.PerformCheckin(
                    ciSource, rootRevId, commitId, brId, owner);
            }

            void GitChangesetPuller.IPlasticOperations.ResetRepositoryDate(
                long utcTicks)
            {
                ResetRepositoryDate.Reset(
                    mRepInfo.Id,
                    utcTicks,
                    CmConnection.Get().GetItemHandler(mRepInfo.Server));
            }

            RepositoryInfo mRepInfo;

            CheckinImporter mCheckinImporter;
        }

        readonly RepositoryInfo mRepInfo;

        readonly Utils.HashAlgorithmType mHashAlgorithmType;
        readonly GitXlinkTranslator mXlinkTranslator;
        readonly GitRevisionStorage mRevisionStorage;
        readonly SyncStorage mSyncStorage;
        readonly DiffOptions mDiffOptions;

        /// <summary>
        /// Reference name to BranchInfo, set by GetBranchesStatus. Push and PushInChunks read it,
        /// as do the ChunkedPush tables built from it.
        /// </summary>
        Dictionary<string, BranchInfo> mCsetsReference;

        /// <summary>
        /// Tag comparison result from CalculateChangestsToSynchronize. Pull treats null as no tags,
        /// while the push methods read it without a check.
        /// </summary>
        TagStatusList mTagList;

        readonly GitBranchReferenceMapper mBranchReferenceMapper;
        readonly ICmdNotifier mNotifier;
        readonly StatusContainer mStatusContainer;
        readonly bool mbDontCheckMultiHead;
        readonly SyncCommit.PlasticOwnerType mOwnerType;
        /// <summary>
        /// Disposed when Pull ends.
        /// </summary>
        readonly GitPuller mGitPuller;
        readonly string[] mPathsToIgnore;
    }
}
