/*
 * Holds an in-memory branch explorer tree, saves and loads it, and lowers sub-branch depth in
 * changeset layouts. The tree keeps branches indexed by guid, changesets both indexed by guid and
 * kept in a date-sorted list, labels, links, a cache of each changeset's position in that list,
 * and the distinct replication sources. Callers query the tree, mark changesets as relevant, as
 * merge roles or as workspace changesets, add in-progress merge links, and filter branches;
 * filtering removes entries from the shared collections and rebuilds the position cache.
 * BrExTreeSerializer writes repository info, links, changesets, branches and labels, and reads
 * them back in that same order, because changesets and branches resolve links read earlier and
 * labels resolve both. ChangesetLayoutCompressor repeatedly lowers the depth of BrExChangesetPath
 * objects while their time span does not overlap a path one level up.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Client.BaseCommands.BranchExplorer.ExplorerData;

namespace Codice.Client.BaseCommands.BranchExplorer.ExplorerTree
{
    /// <summary>
    /// The constructor stores the collections it is given by reference, not as copies, so
    /// FilterBranches and AddInProgressMergeLink change the same lists the builder passed in.
    /// </summary>
    public class BrExTree
    {
        public BrExTree(
            RepositoryInfo mainRepInfo,
            SortedList<Guid, BrExBranch> indexedBranches,
            Dictionary<Guid, BrExChangeset> indexedChangesets,
            List<BrExChangeset> sortedChangesets,
            List<BrExLabel> labels,
            List<BrExLink> links)
        {
            mMainRepInfo = mainRepInfo;
            mIndexedBranches = indexedBranches;
            mIndexedChangesets = indexedChangesets;
            mSortedChangesets = sortedChangesets;
            mLabels = labels;
            mLinks = links;

            // The sort index is taken here and rebuilt by FilterBranches after it removes
            // changesets from the list. Duplicate changesets in the list make Dictionary.Add throw.
            mSortedChangesetsIndexCache = BuildIndexCache(sortedChangesets);
            // Replication sources are computed once, here, and FilterBranches does not recompute
            // them, so they still reflect the changesets present at construction.
            mReplicationSources = BuildReplicationSources(mSortedChangesets);
        }

        public RepositoryInfo GetMainRepInfo()
        {
            return mMainRepInfo;
        }

        /// <summary>
        /// Returns a new list, so callers can change it without touching the index; because the
        /// source is a SortedList, the branches come in guid key order.
        /// </summary>
        public List<BrExBranch> GetBranches()
        {
            return new List<BrExBranch>(mIndexedBranches.Values);
        }

        public Indexed<BrExBranch> GetIndexedBranches()
        {
            return Indexed<BrExBranch>.FromSortedList(mIndexedBranches);
        }

        public BrExBranch GetBranch(Guid brGuid)
        {
            BrExBranch brInfo;

            if (mIndexedBranches.TryGetValue(brGuid, out brInfo)) { return brInfo; }
            return null;
        }

        public BrExChangeset GetCset(Guid csetGuid)
        {
            BrExChangeset cset;

            if (mIndexedChangesets.TryGetValue(csetGuid, out cset)) { return cset; }
            return null;
        }

        /// <summary>
        /// Does a linear scan over every indexed changeset rather than a lookup, because the index
        /// is keyed by guid. An id of -1 returns null without scanning. If several changesets share
        /// an id, the first one found in dictionary enumeration order wins.
        /// </summary>
        public BrExChangeset GetCset(long csetId)
        {
            if (csetId == -1) { return null; }

            foreach (BrExChangeset cset in mIndexedChangesets.Values)
            {
                if (cset.Id == csetId) { return cset; }
            }

            return null;
        }

        /// <summary>
        /// Walks the date-sorted changesets up to the first local workspace changeset, then looks
        /// for the first local workspace branch in guid order. For example, if the workspace
        /// changeset is on branch A but the workspace branch is B, it returns B. If neither is
        /// found, it sets found to false and returns the changeset with the latest timestamp, or
        /// null when the tree is empty.
        /// </summary>
        public BrExObject GetWorkspaceWorkingObject(out bool found)
        {
            BrExChangeset lastStaticChangeset = null;
            BrExChangeset workspaceChangeset = null;
            found = true;

            foreach (BrExChangeset changeset in GetChangesetsSortedByDate())
            {
                // The strict comparison keeps the earlier entry on equal timestamps. This value is
                // only returned when no workspace changeset stopped the loop, and in that case
                // every changeset, remote ones included, has been compared.
                if (lastStaticChangeset == null || changeset.TimeStamp > lastStaticChangeset.TimeStamp)
                    lastStaticChangeset = changeset;

                if (changeset.IsRemote)
                    continue;

                if (changeset.IsWorkspaceChangeset)
                {
                    workspaceChangeset = changeset;
                    break;
                }
            }

            BrExBranch workspaceBranch = null;

            foreach (BrExBranch brInfo in GetBranches())
            {
                if (brInfo.IsRemote)
                    continue;

                if (brInfo.IsWorkspaceBranch)
                {
                    workspaceBranch = brInfo;
                    break;
                }
            }

            if (workspaceChangeset == null && workspaceBranch == null)
            {
                found = false;
                return lastStaticChangeset;
            }

            if (workspaceChangeset == null)
                return workspaceBranch;

            // When the changeset and the branch disagree, the branch wins; the changeset is
            // returned only when it lies on the workspace branch or when no workspace branch was
            // found.
            if (workspaceBranch != null && workspaceChangeset.BranchId != workspaceBranch.Guid)
                return workspaceBranch;

            return workspaceChangeset;
        }

        /// <summary>
        /// This setter and the four below it look the changeset up by guid and do nothing if it is
        /// not in the index. The merge-role setters also mark the changeset as relevant, so a merge
        /// contributor is always relevant as well.
        /// </summary>
        public void SetChangesetAsRelevant(Guid guid)
        {
            BrExChangeset changeset = GetCset(guid);

            if (changeset == null)
                return;

            changeset.ChangeRelevant(true);
        }

        public void SetChangesetAsNonRelevant(Guid guid)
        {
            BrExChangeset changeset = GetCset(guid);

            if (changeset == null)
                return;

            changeset.ChangeRelevant(false);
        }

        public void SetChangesetAsMergeSource(Guid guid)
        {
            BrExChangeset changeset = GetCset(guid);

            if (changeset == null)
                return;

            changeset.ChangeRelevant(true);
            changeset.ChangeContributorRole(ContributorRole.Source);
        }

        public void SetChangesetAsMergeDestination(Guid guid)
        {
            BrExChangeset changeset = GetCset(guid);

            if (changeset == null)
                return;

            changeset.ChangeRelevant(true);
            changeset.ChangeContributorRole(ContributorRole.Destination);
        }

        public void SetChangesetAsMergeBase(Guid guid)
        {
            BrExChangeset changeset = GetCset(guid);

            if (changeset == null)
                return;

            changeset.ChangeRelevant(true);
            changeset.ChangeContributorRole(ContributorRole.Base);
        }

        public void SetChangesetAsWorkspaceCset(Guid guid)
        {
            SetAsWorkspaceCset(guid, true);
        }

        public void CleanChangesetAsWorkspaceCset(Guid guid)
        {
            SetAsWorkspaceCset(guid, false);
        }

        /// <summary>
        /// Looks the changeset up under the builder's fixed checkout guid, so this returns null
        /// unless that entry was put into the index.
        /// </summary>
        public BrExChangeset GetCheckedoutChangeset()
        {
            return GetCset(BrExTreeBuilder.CheckoutChangesetGuid);
        }

        /// <summary>
        /// Returns the live list, not a copy; adding or removing items through it leaves
        /// mSortedChangesetsIndexCache and mIndexedChangesets out of step.
        /// </summary>
        public List<BrExChangeset> GetChangesetsSortedByDate()
        {
            return mSortedChangesets;
        }

        /// <summary>
        /// Returns the last element of the date-sorted list, or null when there are no changesets.
        /// </summary>
        public BrExChangeset GetLastChangeset()
        {
            if (mSortedChangesets.Count == 0)
                return null;

            return mSortedChangesets[mSortedChangesets.Count - 1];
        }

        public int GetLinksCount()
        {
            return mLinks.Count;
        }

        public List<BrExLink> GetLinks()
        {
            return mLinks;
        }

        public int GetLabelsCount()
        {
            return mLabels.Count;
        }

        public List<BrExLabel> GetLabels()
        {
            return mLabels;
        }

        public int GetBranchesCount()
        {
            return mIndexedBranches.Count;
        }

        public int GetChangesetCount()
        {
            return mSortedChangesets.Count;
        }

        /// <summary>
        /// Returns -1 both for null and for a changeset missing from the cache, such as one removed
        /// by FilterBranches, so callers cannot tell these two cases apart.
        /// </summary>
        public int GetCsetSortIndex(BrExChangeset cset)
        {
            int result = -1;
            if (cset == null || !mSortedChangesetsIndexCache.TryGetValue(cset, out result)) { return -1; }
            return result;
        }

        public List<RepositorySpec> GetReplicationSources()
        {
            return mReplicationSources;
        }
        
        /// <summary>
        /// The link is appended only when both the source changeset and the checkout changeset
        /// exist in the tree; otherwise the call has no effect.
        /// </summary>
        public void AddInProgressMergeLink(
            Guid srcCsetGuid, MergeType mergeType, Guid intervalIniChangesetGuid)
        {
            BrExLink link = CreateInProgressMergeLink(
                srcCsetGuid, mergeType, intervalIniChangesetGuid);

            if (link != null)
                mLinks.Add(link);
        }

        /// <summary>
        /// Asks the filter which branches and changesets to remove, using the current state, and
        /// then removes them in place from both indexes and the sorted list. Relevance is
        /// recalculated only when asked, because removed branches and changesets can change which
        /// changesets count as relevant.
        /// </summary>
        public void FilterBranches(BrExTreeBuilder.BrExFilter.GuidSet.Readonly branchesHashset, bool bRecalculateRelevants)
        {
            var filterResult = BrExTreeBuilder.BrExFilter.CustomBranchesFilter(
                new List<BrExBranch>(mIndexedBranches.Values).AsReadOnly(),
                mSortedChangesets.AsReadOnly(),
                branchesHashset);

            BrExTreeBuilder.RemoveFilteredBranches(
                mIndexedBranches,
                filterResult.BranchesToRemove);

            BrExTreeBuilder.RemoveFilteredChangesets(
                mIndexedChangesets, mSortedChangesets, filterResult.ChangesetsToRemove);

            // Removing items shifts every later position; for example, removing index 1 of 5
            // changesets moves indexes 2 to 4 down to 1 to 3, so the old cache would give wrong
            // positions.
            mSortedChangesetsIndexCache = BuildIndexCache(mSortedChangesets);

            if (!bRecalculateRelevants)
                return;

            CalculateRelevantChangesets();
        }

        public void CalculateRelevantChangesets()
        {
            // The old relevance flags are cleared first so that changesets which are no longer
            // relevant do not keep a flag from an earlier pass before Process marks them again
            // from links, branches and labels.
            BrExTreeBuilder.RelevantChangesets.CleanRelevants(mSortedChangesets);
            BrExTreeBuilder.RelevantChangesets.Process(
                mLinks.AsReadOnly(),
                new List<BrExBranch>(mIndexedBranches.Values).AsReadOnly(),
                mLabels.AsReadOnly(),
                Indexed<BrExChangeset>.FromDictionary(mIndexedChangesets));
        }

        /// <summary>
        /// A checkout changeset takes priority: it becomes the current object and the workspace
        /// flags are left untouched. Otherwise every local changeset loses its workspace flag, and
        /// a working id of -1 leaves currentObject empty. Then the matching changeset and branch
        /// are flagged, and the choice between them follows the same rule as
        /// GetWorkspaceWorkingObject.
        /// </summary>
        public void SetCurrentBranchAndChangeset(
            long workingChangesetId, string workingBranchName,
            out Guid currentObject)
        {
            BrExChangeset checkoutChangeset = FindCheckedoutChangeset();

            if (checkoutChangeset != null)
            {
                currentObject = checkoutChangeset.Guid;
                return;
            }

            CleanWorkspaceChangeset();

            currentObject = Guid.Empty;

            if (workingChangesetId == -1)
                return;

            BrExChangeset workSpaceChangeset = SetCurrentCsetOnWorkspace(workingChangesetId);
            BrExBranch workspaceBranch = SetCurrentBranchOnWorkspace(workingChangesetId, workingBranchName);

            // The changeset wins when no branch matched or when it lies on the matched branch. For
            // example, if changeset 12 is on branch X but the working branch name matches Y, the
            // branch Y becomes the current object.
            if (workSpaceChangeset != null &&
                (workspaceBranch == null || workSpaceChangeset.BranchId == workspaceBranch.Guid))
            {
                currentObject = workSpaceChangeset.Guid;
                return;
            }

            if (workspaceBranch != null)
                currentObject = workspaceBranch.Guid;
        }

        /// <summary>
        /// Hands out shallow copies of both indexes, so the serializer iterates a snapshot whose
        /// entries cannot change while it writes, although the branch and changeset objects are
        /// still shared.
        /// </summary>
        internal void ObtainIndexesForSerialization(
            out SortedList<Guid, BrExBranch> indexedBranches,
            out Dictionary<Guid, BrExChangeset> indexedChangesets)
        {
            indexedBranches = new SortedList<Guid, BrExBranch>(mIndexedBranches);
            indexedChangesets = new Dictionary<Guid, BrExChangeset>(mIndexedChangesets);
        }

        /// <summary>
        /// Collects distinct sources keyed by their ToString text, keeping the first spec seen for
        /// each key. When a changeset's spec lacks a server or a name, the spec of the changeset's
        /// source repository is used instead.
        /// </summary>
        List<RepositorySpec> BuildReplicationSources(List<BrExChangeset> csets)
        {
            Dictionary<string, RepositorySpec> replicationSourcesIndex =
                new Dictionary<string, RepositorySpec>();

            foreach (BrExChangeset changeset in csets)
            {
                if (changeset.ReplicationSource == null)
                    continue;

                RepositorySpec spec = changeset.ReplicationSource;
                if (spec.Server == string.Empty || spec.Name == string.Empty)
                {
                    spec = changeset.SourceRepInfo.GetRepSpec();
                }

                if (!replicationSourcesIndex.ContainsKey(spec.ToString()))
                    replicationSourcesIndex.Add(spec.ToString(), spec);
            }

            return new List<RepositorySpec>(replicationSourcesIndex.Values);
        }

        /// <summary>
        /// Maps each changeset object to its position in the list. A changeset that appears twice
        /// makes Add throw, so the list must hold each changeset once.
        /// </summary>
        Dictionary<BrExChangeset, int> BuildIndexCache(List<BrExChangeset> csets)
        {
            Dictionary<BrExChangeset, int> result = new Dictionary<BrExChangeset, int>();

            for (int i = 0; i < csets.Count; i++)
                result.Add(csets[i], i);

            return result;
        }

        /// <summary>
        /// Returns the first changeset in date order that is flagged as the checkout changeset.
        /// </summary>
        BrExChangeset FindCheckedoutChangeset()
        {
            foreach (BrExChangeset changeset in mSortedChangesets)
            {
                if (changeset.IsCheckoutChangeset)
                    return changeset;
            }
            return null;
        }

        /// <summary>
        /// Does not stop at the first match: every local, non-checkout changeset with this id is
        /// flagged, and the last one in date order is returned.
        /// </summary>
        BrExChangeset SetCurrentCsetOnWorkspace(long csetId)
        {
            BrExChangeset resultChangeset = null;

            foreach (BrExChangeset cset in mSortedChangesets)
            {
                if (cset.IsCheckoutChangeset)
                    continue;

                if (cset.IsRemote)
                    continue;

                if (cset.Id == csetId)
                {
                    resultChangeset = cset;
                    BrExChangeset.BrExTreeCsetFiller.SetAsWorkspaceCset(cset, true);
                }
            }

            return resultChangeset;
        }

        /// <summary>
        /// Remote changesets are skipped, so any workspace flag they carry stays as it is.
        /// </summary>
        void CleanWorkspaceChangeset()
        {
            foreach (BrExChangeset cset in mSortedChangesets)
            {
                if (cset.IsRemote)
                    continue;

                BrExChangeset.BrExTreeCsetFiller.SetAsWorkspaceCset(cset, false);
            }
        }

        /// <summary>
        /// Every local branch is reset and then re-flagged if it matches, so several branches can
        /// end up flagged; the last match in guid order is returned.
        /// </summary>
        BrExBranch SetCurrentBranchOnWorkspace(long csetId, String brName)
        {
            BrExBranch resultBranch = null;

            foreach (BrExBranch br in mIndexedBranches.Values)
            {
                if (br.IsRemote)
                    continue;

                // a workingbranch may exists in multiple locations once the branch has been changed 
                BrExBranch.BrExTreeBranchFiller.SetWorkspaceBranch(br, false);

                if (BrExTreeBuilder.WorkingBranch.IsWorkingBranch(br, brName))
                {
                    resultBranch = br;
                    BrExBranch.BrExTreeBranchFiller.SetWorkspaceBranch(br, true);
                }
            }

            return resultBranch;
        }

        /// <summary>
        /// Returns null when either the source changeset or the checkout changeset is missing. An
        /// interval is built only when an interval start guid is given; it runs from that
        /// changeset, which may itself be null if not found, to the source.
        /// </summary>
        BrExLink CreateInProgressMergeLink(
            Guid srcCsetGuid, MergeType mergeType, Guid intervalIniChangesetGuid)
        {
            BrExChangeset srcCset = GetCset(srcCsetGuid);
            BrExChangeset checkedoutCset = GetCheckedoutChangeset();

            if (srcCset == null || checkedoutCset == null)
                return null;

            BrExChangesetInterval interval = null;

            if (intervalIniChangesetGuid != Guid.Empty)
            {
                interval = new BrExChangesetInterval();
                interval.InitialChangeset = GetCset(intervalIniChangesetGuid);
                interval.FinalChangeset = srcCset;
            }

            return BrExLink.BuildInProgressMergeLink(
                srcCset.SourceRepInfo,
                srcCset,
                checkedoutCset,
                interval,
                mergeType);
        }

        void SetAsWorkspaceCset(Guid guid, bool value)
        {
            BrExChangeset cset = GetCset(guid);

            if (cset == null)
                return;

            BrExChangeset.BrExTreeCsetFiller.SetAsWorkspaceCset(cset, value);
        }

        RepositoryInfo mMainRepInfo;
        List<BrExLink> mLinks = new List<BrExLink>();
        List<BrExLabel> mLabels;
        List<BrExChangeset> mSortedChangesets = new List<BrExChangeset>();

        Dictionary<Guid, BrExChangeset> mIndexedChangesets = new Dictionary<Guid, BrExChangeset>();
        SortedList<Guid, BrExBranch> mIndexedBranches = new SortedList<Guid, BrExBranch>();

        List<RepositorySpec> mReplicationSources;

        Dictionary<BrExChangeset, int> mSortedChangesetsIndexCache;
    }
}

namespace Codice.Client.BaseCommands.BranchExplorer.ExplorerTree
{
    /// <summary>
    /// Serialize and Deserialize must agree on a fixed order: repository info, links, changesets,
    /// branches, labels. Each collection is written as an Int32 count followed by its items.
    /// </summary>
    public class BrExTreeSerializer
    {
        public void Serialize(BrExTree brExTree, PlasticBinaryWriter bw)
        {
            if (brExTree == null)
            {
                throw new NotImplementedException(
                    "Serializing a null BrEx is not allowed");
            }

            SortedList<Guid, BrExBranch> indexedBranches;
            Dictionary<Guid, BrExChangeset> indexedChangesets;
            // The indexes are snapshotted before anything is written, so the counts written match
            // the entries enumerated afterwards.
            brExTree.ObtainIndexesForSerialization(
                out indexedBranches, out indexedChangesets);

            SerializedObjectManager.SerializeClientSideRepositoryInfo(
                brExTree.GetMainRepInfo(), bw);

            Serializer.SerializeLinks(brExTree.GetLinks(), bw);
            Serializer.SerializeIndexedChangesets(indexedChangesets, bw);
            Serializer.SerializeIndexedBranches(indexedBranches, bw);
            Serializer.SerializeLabels(brExTree.GetLabels(), bw);
        }

        public BrExTree Deserialize(PlasticBinaryReader br)
        {
            // A null reader gives a null tree, whereas serializing a null tree throws.
            if (br == null)
                return null;

            var mainRepInfo = SerializedObjectManager.DeserializeClientSideRepositoryInfo(br);

            var links = Deserializer.DeserializeLinks(br);
            // Indexes the links by guid so that changesets and branches can resolve their link
            // references while they are read; if two links share a guid, the later one replaces
            // the earlier.
            var indexedLinks = GetIndexedLinks(links);

            Dictionary<Guid, BrExChangeset> indexedChangesets =
                Deserializer.DeserializeIndexedChangesets(br, indexedLinks);

            // The date-sorted list is rebuilt from the changeset index and sorted with the date
            // comparer, because only the indexes are stored in the stream.
            var sortedChangesets = new List<BrExChangeset>(indexedChangesets.Values);
            sortedChangesets.Sort(new BrExChangesetDateComparer());

            SortedList<Guid, BrExBranch> indexedBranches = Deserializer.DeserializeIndexedBranches(
                br, Indexed<BrExChangeset>.FromDictionary(indexedChangesets), indexedLinks);

            var labels = Deserializer.DeserializeLabels(
                br, Indexed<BrExBranch>.FromSortedList(indexedBranches),
                Indexed<BrExChangeset>.FromDictionary(indexedChangesets));

            // Runs after all changesets are read, because each link needs its source, destination
            // and interval changesets, looked up by guid.
            UpdateReferencesToLinks(links, indexedChangesets);

            return Codice.Client.BaseCommands.BranchExplorer.ExplorerData.
                BrExTreeBuilder.BuildFromSerializedData(
                    mainRepInfo, indexedBranches, indexedChangesets,
                    sortedChangesets, labels, Cast(links));
        }

        /// <summary>
        /// Each reader consumes an Int32 count and then exactly that many items, so the stream must
        /// have been written by the matching Serializer method in the same order.
        /// </summary>
        static class Deserializer
        {
            internal static List<SerializedBrExLink> DeserializeLinks(PlasticBinaryReader br)
            {
                var result = new List<SerializedBrExLink>();
                int count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    result.Add(BrExSerialization.Deserializer.DeserializeBrExLink(br));
                }

                return result;
            }

            internal static Dictionary<Guid, BrExChangeset> DeserializeIndexedChangesets(
                PlasticBinaryReader br, Indexed<SerializedBrExLink> indexedLinks)
            {
                int count = br.ReadInt32();
                var result = new Dictionary<Guid, BrExChangeset>(count);

                for (int i = 0; i < count; i++)
                {
                    Guid key = SerializedObjectManager.DeserializeGUID(br);
                    BrExChangeset value = BrExSerialization.Deserializer.
                        DeserializeBrExChangeset(br, indexedLinks);
                    // A repeated guid key in the stream makes Add throw and aborts the whole load.
                    result.Add(key, value);
                }

                return result;
            }

            internal static SortedList<Guid, BrExBranch> DeserializeIndexedBranches(
                PlasticBinaryReader br,
                Indexed<BrExChangeset> indexedChangesets,
                Indexed<SerializedBrExLink> indexedLinks)
            {
                int count = br.ReadInt32();
                var result = new SortedList<Guid, BrExBranch>(count);

                for (int i = 0; i < count; i++)
                {
                    Guid key = SerializedObjectManager.DeserializeGUID(br);
                    BrExBranch value = BrExSerialization.Deserializer.
                        DeserializeBrExBranch(br, indexedChangesets, indexedLinks);
                    // SortedList.Add throws on a repeated guid key, and the list keeps its entries
                    // sorted by key whatever order the stream holds them in.
                    result.Add(key, value);
                }

                return result;
            }

            internal static List<BrExLabel> DeserializeLabels(
                PlasticBinaryReader br,
                Indexed<BrExBranch> indexedBranches,
                Indexed<BrExChangeset> indexedChangesets)
            {
                int count = br.ReadInt32();
                var result = new List<BrExLabel>(count);

                for (int i = 0; i < count; i++)
                {
                    result.Add(BrExSerialization.Deserializer.
                        DeserializeBrExLabel(br, indexedBranches, indexedChangesets));
                }

                return result;
            }
        }

        /// <summary>
        /// Changesets and branches are written as a guid key followed by the object, which matches
        /// the key-then-value read in Deserializer; links and labels are written without keys.
        /// </summary>
        static class Serializer
        {
            internal static void SerializeIndexedBranches(
                SortedList<Guid, BrExBranch> indexedBranches, PlasticBinaryWriter bw)
            {
                bw.WriteInt32(indexedBranches.Count);

                foreach (KeyValuePair<Guid, BrExBranch> kv in indexedBranches)
                {
                    SerializedObjectManager.SerializeGUID(kv.Key, bw);
                    BrExSerialization.Serializer.SerializeBrExBranch(kv.Value, bw);
                }
            }

            internal static void SerializeIndexedChangesets(
                Dictionary<Guid, BrExChangeset> indexedChangesets, PlasticBinaryWriter bw)
            {
                bw.WriteInt32(indexedChangesets.Count);

                foreach (KeyValuePair<Guid, BrExChangeset> kv in indexedChangesets)
                {
                    SerializedObjectManager.SerializeGUID(kv.Key, bw);
                    BrExSerialization.Serializer.SerializeBrExChangeset(kv.Value, bw);
                }
            }

            internal static void SerializeLabels(List<BrExLabel> labels, PlasticBinaryWriter bw)
            {
                bw.WriteInt32(labels.Count);

                foreach (BrExLabel label in labels)
                {
                    BrExSerialization.Serializer.SerializeBrExLabel(label, bw);
                }
            }

            internal static void SerializeLinks(List<BrExLink> links, PlasticBinaryWriter bw)
            {
                bw.WriteInt32(links.Count);

                foreach (BrExLink link in links)
                {
                    BrExSerialization.Serializer.SerializeBrExLink(link, bw);
                }
            }
        }

        /// <summary>
        /// Builds a new list of the base link type holding the same link objects, since the tree
        /// constructor expects List&lt;BrExLink&gt;.
        /// </summary>
        static List<BrExLink> Cast(List<SerializedBrExLink> list)
        {
            List<BrExLink> result = new List<BrExLink>();
            foreach (SerializedBrExLink link in list)
            {
                result.Add(link);
            }
            return result;
        }

        static Indexed<SerializedBrExLink> GetIndexedLinks(List<SerializedBrExLink> links)
        {
            Dictionary<Guid, SerializedBrExLink> result = new Dictionary<Guid, SerializedBrExLink>();
            foreach (SerializedBrExLink link in links)
                result[link.Guid] = link;

            return Indexed<SerializedBrExLink>.FromDictionary(result);
        }

        /// <summary>
        /// TryGetValue leaves a reference null when its guid is not among the loaded changesets, so
        /// a link can be filled with null source, destination or interval ends. An interval is
        /// created only when the link carried a serialized interval.
        /// </summary>
        static void UpdateReferencesToLinks(List<SerializedBrExLink> links,
            Dictionary<Guid, BrExChangeset> indexedChangesets)
        {
            foreach (SerializedBrExLink link in links)
            {
                BrExChangeset sourceChangeset;
                indexedChangesets.TryGetValue(link.SourceChangesetGuid, out sourceChangeset);

                BrExChangeset destinationChangeset;
                indexedChangesets.TryGetValue(link.DestinationChangesetGuid, out destinationChangeset);

                BrExChangesetInterval serializedInterval = null;

                if (link.SerializedMergeInterval != null)
                {
                    serializedInterval = new BrExChangesetInterval();
                    // The out arguments write straight into the interval's fields, which the
                    // language allows because they are fields, not properties.
                    indexedChangesets.TryGetValue(
                        link.SerializedMergeInterval.InitialChangesetGuid,
                        out serializedInterval.InitialChangeset);

                    indexedChangesets.TryGetValue(
                        link.SerializedMergeInterval.FinalChangesetGuid,
                        out serializedInterval.FinalChangeset);
                }

                BrExLink.LinkSerializationBuilder.FillReferences(
                    link, sourceChangeset, destinationChangeset, serializedInterval);
            }
        }
    }
}

namespace Codice.Client.BaseCommands.BranchExplorer.ExplorerTree
{
    /// <summary>
    /// Carries the changeset guids read from the stream until UpdateReferencesToLinks resolves them
    /// into changeset references.
    /// </summary>
    internal class SerializedBrExLink : BrExLink
    {
        public Guid SourceChangesetGuid;
        public Guid DestinationChangesetGuid;
        public SerializedChangesetInterval SerializedMergeInterval;
    }

    internal class SerializedChangesetInterval : BrExChangesetInterval
    {
        public Guid InitialChangesetGuid;
        public Guid FinalChangesetGuid;
    }
}

namespace Codice.Client.BaseCommands.BranchExplorer.ExplorerTree
{
    /// <summary>
    /// The constructor copies the path list to serve as the work list and enters every path in
    /// mPromotables as promotable; the depth cache groups paths by sub-branch depth.
    /// </summary>
    internal class ChangesetLayoutCompressor
    {
        internal ChangesetLayoutCompressor(List<BrExChangesetPath> subBranchList)
        {
            mPromotableBranchList = new List<BrExChangesetPath>(subBranchList);
            foreach (BrExChangesetPath path in subBranchList)
                mPromotables[path] = null;

            mDepthCache = new DepthCache(subBranchList);
        }

        /// <summary>
        /// Runs passes until one makes no promotion, since moving a path up frees room that a path
        /// checked earlier in the same pass may now be able to use.
        /// </summary>
        internal void CompressLayout()
        {
            bool hasPromoted = false;
            do
            {
                hasPromoted = PromoteBranches();
            }
            while (hasPromoted);
        }

        bool PromoteBranches()
        {
            bool result = false;
            // Walks backwards so that RemoveAt(i) does not shift the paths still to be visited.
            for (int i = mPromotableBranchList.Count - 1; i >= 0; i--)
            {
                BrExChangesetPath path = mPromotableBranchList[i];
                // A path keeps rising one level at a time for as long as it fits, within the same
                // pass.
                while (CanPromote(path))
                {
                    result = true;
                    PromoteChangesetPath(path);
                }
                if (!IsPromotable(path))
                    mPromotableBranchList.RemoveAt(i);
            }

            return result;
        }

        /// <summary>
        /// At depth 0 a path can never rise, so it is marked non-promotable for good. With no paths
        /// one level up it can rise. If it overlaps a path one level up, it is blocked for good
        /// only when that path can no longer move; otherwise it waits, because the other path may
        /// rise and free the room.
        /// </summary>
        bool CanPromote(BrExChangesetPath path)
        {
            if (!IsPromotable(path))
                return false;

            if (path.Leaf.SubBranchDepth == 0)
            {
                SetAsNonPromotable(path);
                return false;
            }

            int currentDepth = path.Leaf.SubBranchDepth;
            List<BrExChangesetPath> paths =
                mDepthCache.GetPathsAtDepth(currentDepth - 1);

            if (paths == null || paths.Count == 0)
            {
                return true;
            }

            foreach (BrExChangesetPath otherPath in paths)
            {
                if (CollidesToPromote(path, otherPath))
                {
                    if (!IsPromotable(otherPath))
                        SetAsNonPromotable(path);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Two spans collide unless this path ends before the other begins or begins after it ends.
        /// For example, if the other path spans 10:00 to 12:00 and this one ends at 09:00, there is
        /// no collision; because the comparisons are strict, shared endpoints count as a collision.
        /// </summary>
        bool CollidesToPromote(BrExChangesetPath path, 
            BrExChangesetPath previousLevelPath)
        {
            DateTime cutBeginsTimestamp = previousLevelPath.GetInitialTimestamp();
            DateTime cutEndTimestamp = previousLevelPath.GetEndTimestamp();

            if (path.IsSmallerThan(cutBeginsTimestamp) || 
                path.IsBiggerThan(cutEndTimestamp))
                return false;

            return true;
        }

        /// <summary>
        /// The path is removed from the cache at its old depth before the decrement and added at
        /// the new one, so the cache keeps each path under exactly one depth.
        /// </summary>
        void PromoteChangesetPath(BrExChangesetPath changesetPathToPromote)
        {
            int currentDepth = changesetPathToPromote.Root.SubBranchDepth;
            int futureDepth = currentDepth - 1;

            mDepthCache.RemovePathAtDepth(changesetPathToPromote, currentDepth);

            changesetPathToPromote.DecrementDepth();

            mDepthCache.AddPathAtDepth(changesetPathToPromote, futureDepth);
        }

        /// <summary>
        /// mPromotables is used as a set: only key presence matters and the stored values are
        /// always null.
        /// </summary>
        void SetAsNonPromotable(BrExChangesetPath path)
        {
            mPromotables.Remove(path);
        }

        bool IsPromotable(BrExChangesetPath path)
        {
            return mPromotables.ContainsKey(path);
        }

        List<BrExChangesetPath> mPromotableBranchList;

        Dictionary<BrExChangesetPath, object> mPromotables =
            new Dictionary<BrExChangesetPath, object>();

        DepthCache mDepthCache;
    }
}

namespace Codice.Client.BaseCommands.BranchExplorer.ExplorerTree
{
    /// <summary>
    /// Wraps an ordered changeset list whose first element is Root and last is Leaf. The list is
    /// kept by reference. When set, the connection changeset replaces Root as the start of the
    /// path's time span.
    /// </summary>
    internal class BrExChangesetPath
    {
        internal int Length { get { return mChangesets.Count; } }

        internal BrExChangeset Leaf { get { return mChangesets[Length - 1]; } }

        internal BrExChangeset Root { get { return mChangesets[0]; } }

        internal BrExChangeset ConnectionChangeset
        {
            get { return mConnectionNode; }
            set { mConnectionNode = value; }
        }

        BrExChangeset mConnectionNode = null;

        internal BrExChangesetPath(List<BrExChangeset> changesets)
        {
            // Rejecting a null or empty list ensures that Root and Leaf have an element to return
            // for the list as given at construction.
            if (changesets == null || changesets.Count==0)
                throw new ArgumentException(
                    "Cannot build a changeset path from null leaf or root");

            mChangesets = changesets;
        }

        internal List<BrExChangeset> GetChangesetList()
        {
            return new List<BrExChangeset>(mChangesets);
        }

        /// <summary>
        /// A null argument yields the other one. When the timestamps are equal, cs2 is returned,
        /// because the comparison is strict.
        /// </summary>
        internal BrExChangeset GetSmallerChangeset(BrExChangeset cs1, BrExChangeset cs2)
        {
            if (cs1 == null && cs2 == null)
                return null;

            if (cs1 == null)
                return cs2;

            if (cs2 == null)
                return cs1;

            if (cs1.TimeStamp < cs2.TimeStamp)
                return cs1;

            return cs2;
        }

        /// <summary>
        /// True when the whole path ends before the timestamp.
        /// </summary>
        internal bool IsSmallerThan(DateTime timestamp)
        {
            return Leaf.TimeStamp < timestamp;
        }

        /// <summary>
        /// True when the path starts after the timestamp, where the start is the connection
        /// changeset if one is set and Root otherwise.
        /// </summary>
        internal bool IsBiggerThan(DateTime timestamp)
        {
            if (mConnectionNode!=null)
                return mConnectionNode.TimeStamp > timestamp;

            return Root.TimeStamp > timestamp;
        }

        internal DateTime GetInitialTimestamp()
        {
            if (mConnectionNode != null)
                return mConnectionNode.TimeStamp;

            return Root.TimeStamp;
        }

        internal DateTime GetEndTimestamp()
        {
            return Leaf.TimeStamp;
        }

        /// <summary>
        /// Lowers the depth of every changeset in the path, not just the root or the leaf, so that
        /// the whole path moves up one level.
        /// </summary>
        internal void DecrementDepth()
        {
            foreach(BrExChangeset changeset in mChangesets)
            {
                BrExChangeset.BrExTreeCsetFiller.DecrementSubBranchDepth(changeset);
            }
        }

        List<BrExChangeset> mChangesets;
    }
}
