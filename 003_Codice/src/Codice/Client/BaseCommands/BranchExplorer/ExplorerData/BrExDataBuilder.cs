/*
 * Builds Branch Explorer data for one or more repositories. It resolves the repository specs,
 * fetches raw data for each repository through the replaceable static DataFromServer, and converts
 * the records into branch, changeset, label and merge-link objects. Numeric parent, head and
 * branch ids are turned into Guids using per-repository id indexes, and branches missing from the
 * fetched range are pulled from BranchCache. The per-repository results are merged into one
 * BrExData with duplicates dropped by Guid, objects from repositories other than the main one are
 * flagged remote, and branches are finally sorted by creation date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.LogWrapper;


namespace Codice.Client.BaseCommands.BranchExplorer.ExplorerData
{
    public class BrExDataBuilder
    {
        /// <summary>
        /// Abstraction over the two server round trips the builder needs, so the whole pipeline can
        /// be fed from another source by assigning DataFromServer.
        /// </summary>
        public interface IGetDataFromServer
        {
            /// <summary>
            /// Implementations may return fewer infos than specs; GetBrExData treats an empty
            /// result as "nothing to show".
            /// </summary>
            List<RepositoryInfo> GetRepositoryInfos(List<RepositorySpec> repSpecs);
            BranchExplorerData GetBrExDataFromServer(
                RepositoryInfo repInfo,
                long utcStartTicks, long utcEndTicks, BranchExplorerOptions options);
        }

        /// <summary>
        /// Static, mutable and shared by every caller: assigning another implementation changes
        /// where all later GetBrExData calls fetch their data.
        /// </summary>
        public static IGetDataFromServer DataFromServer = new GetFromServer();

        /// <summary>
        /// Returns null when none of the specs resolve to a repository; otherwise returns the
        /// merged data with BranchesSortedByDate ordered oldest first. mainRepInfo decides which
        /// repository's objects count as local.
        /// </summary>
        public static BrExData GetBrExData(
            RepositoryInfo mainRepInfo,
            List<RepositorySpec> repoList,
            long utcStartTicks, long utcEndTicks, BranchExplorerOptions options)
        {
            List<RepositoryInfo> repos = DataFromServer.GetRepositoryInfos(repoList);
            if (repos.Count == 0)
                return null;

            BrExData data = GetBrExFromRepositories(
                mainRepInfo, repos, utcStartTicks, utcEndTicks, options);

            int tickCountBeforeSorting = Environment.TickCount;
            mLog.Debug(">> Sorting data from servers");
            // Sorting happens once, after every repository is merged, because appending per
            // repository leaves branches in fetch order. List.Sort is not stable, so branches with
            // equal InitDate may come out in any relative order.
            data.BranchesSortedByDate.Sort(new BrExBranchDateComparer());
            mLog.Debug(
                "<< Data sorted. Time: " + (Environment.TickCount - tickCountBeforeSorting));
            return data;
        }

        /// <summary>
        /// For each repository, the steps run in a fixed order: convert the raw data, build id
        /// indexes, resolve ids to Guids, merge into the shared result, then flag remote objects.
        /// Ids are only looked up within the same repository's indexes, because numeric ids are not
        /// unique across repositories.
        /// </summary>
        private static BrExData GetBrExFromRepositories(
            RepositoryInfo mainRepInfo,
            List<RepositoryInfo> repos,
            long utcStartTicks, long utcEndTicks, BranchExplorerOptions options)
        {
            BrExData data = new BrExData();

            long tickCountBeforeFetching = Environment.TickCount;
            mLog.Debug(">> Fetching data from servers");

            foreach (RepositoryInfo repInfo in repos)
            {
                BranchExplorerData rawData;

                // The exception is only rewrapped when hidden branches were requested and the
                // server reports the call as unsupported by its version; every other failure, and
                // this one without IncludeHidden, propagates unchanged and aborts the whole build.
                try
                {
                    rawData = DataFromServer.GetBrExDataFromServer(
                        repInfo, utcStartTicks, utcEndTicks, options);
                }
                catch (Exception ex) when (
                    options.HasFlag(BranchExplorerOptions.IncludeHidden) &&
                    NotSupportedMethod.IsPlasticPipeNotSupportedMethodVersionException(ex))
                {
                    throw new CmClientException("SHOW_HIDDEN_BRANCHES_NOT_SUPPORTED", ResolveServer.ToDisplayString(repInfo.Server));
                }

                List<BrExBranch> branches = BrExBranchesFromData.GetList(
                    rawData.Branches, repInfo);
                List<BrExChangeset> changesets = BrExChangesetFromData.GetList(
                    rawData.Changesets, repInfo);
                List<BrExRawLink> links = BrExMergeLinksFromData.GetList(
                    rawData.MergeLinks, repInfo);
                List<BrExLabel> labels = BrExLabelsFromData.GetList(
                    rawData.Labels, repInfo);

                // CreateIndex throws on duplicate ids, so each repository's raw data must hold
                // unique branch and changeset ids.
                var branchIndex = CreateIndex(branches);
                var csetIndex = CreateIndex(changesets);

                // Branches are completed first so that parent branches fetched here are already in
                // branchIndex when changesets and labels look up their branches, which avoids
                // fetching the same branch again.
                CompleteBranchInfo(branches, branchIndex, csetIndex);

                CompleteChangesetInfo(changesets, branches, csetIndex, branchIndex);

                CompleteLabelInfo(labels, branches, branchIndex, csetIndex);

                // branches now also holds any branches fetched from BranchCache during completion,
                // so they are merged too. When a Guid already exists from an earlier repository,
                // the earlier object is kept and the new one is dropped.
                data.BranchesSortedByDate = AppendNonExisting(
                    data.BranchesSortedByDate, branches);
                data.Changesets = AppendNonExisting(data.Changesets, changesets);
                data.Labels = AppendNonExisting(data.Labels, labels);
                data.RawLinks = AppendNonExisting(data.RawLinks, links);

                // Runs after merging on purpose: the flag is set on the same object instances now
                // held in data, but only for objects that were actually appended. For example, a
                // branch with the same Guid that appears first in the main repository and then in
                // a remote one keeps IsRemote false, because the remote copy was discarded.
                bool isRemote = !mainRepInfo.Equals(repInfo);
                SetRemote(isRemote, branches);
                SetRemote(isRemote, changesets);
                SetRemote(isRemote, labels);
                SetRemote(isRemote, links);
            }

            mLog.Debug("<< Data fetched for servers. Time: " +
                (Environment.TickCount - tickCountBeforeFetching));

            return data;
        }

        /// <summary>
        /// Sets each changeset's parent Guid and branch Guid. A parent outside the fetched set is
        /// left unset, not fetched. A branch outside the index is fetched from BranchCache and
        /// added to both branches and branchIndex, so later changesets on it find it without
        /// another lookup.
        /// </summary>
        static void CompleteChangesetInfo(
            List<BrExChangeset> changesets,
            List<BrExBranch> branches,
            Dictionary<long, BrExChangeset> csetIndex,
            Dictionary<long, BrExBranch> branchIndex)
        {
            foreach (BrExChangeset cset in changesets)
            {
                if (csetIndex.ContainsKey(cset.LongParentId))
                    BrExChangeset.BrExTreeCsetFiller.
                        SetParentId(cset, csetIndex[cset.LongParentId].Guid);

                // The continue skips the cache lookup once the branch is known locally.
                if (branchIndex.ContainsKey(cset.LongBrId))
                {
                    BrExChangeset.BrExTreeCsetFiller.
                        SetBranchGuid(cset, branchIndex[cset.LongBrId].Guid);
                    continue;
                }

                // If the cache has no such branch, the changeset keeps no branch Guid and nothing
                // is added.
                BrExBranch branch = RetrieveBranchFromServer(
                    cset.SourceRepInfo, cset.LongBrId);

                if (branch != null)
                {
                    BrExChangeset.BrExTreeCsetFiller.SetBranchGuid(cset, branch.Guid);
                    branches.Add(branch);
                    branchIndex.Add(branch.Id, branch);
                }
            }
        }

        /// <summary>
        /// Sets each branch's parent Guid and head changeset Guid. Parents missing from the fetched
        /// data are fetched from BranchCache and indexed immediately, so siblings sharing the same
        /// missing parent reuse the first fetch.
        /// </summary>
        static void CompleteBranchInfo(
            List<BrExBranch> branches,
            Dictionary<long, BrExBranch> branchIndex,
            Dictionary<long, BrExChangeset> csetIndex)
        {
            // Fetched parents are collected here rather than added to branches, because adding to
            // a List while iterating it with foreach throws InvalidOperationException.
            List<BrExBranch> branchesToAdd = new List<BrExBranch>();

            foreach (BrExBranch branch in branches)
            {
                if (branchIndex.ContainsKey(branch.LongParentId))
                {
                    BrExBranch.BrExTreeBranchFiller.SetParentId(
                        branch, branchIndex[branch.LongParentId].Guid);
                }
                else
                {
                    // Fetched parents are not completed themselves, so their own parent and head
                    // Guids stay unset.
                    BrExBranch parentBranch = RetrieveBranchFromServer(
                        branch.SourceRepInfo, branch.LongParentId);

                    if (parentBranch != null)
                    {
                        BrExBranch.BrExTreeBranchFiller.SetParentId(
                            branch, parentBranch.Guid);
                        branchesToAdd.Add(parentBranch);
                        branchIndex.Add(parentBranch.Id, parentBranch);
                    }
                }

                // A head changeset outside the fetched set leaves the head Guid unset.
                if (csetIndex.ContainsKey(branch.LongHeadChangesetId))
                    BrExBranch.BrExTreeBranchFiller.SetHeadCset(
                        branch, csetIndex[branch.LongHeadChangesetId].Guid);
            }

            // Appended only after the loop, which also means the fetched parents are not visited
            // by it.
            branches.AddRange(branchesToAdd);
        }

        /// <summary>
        /// Resolves each label's branch and changeset objects from the indexes, fetching an unknown
        /// branch from BranchCache and adding it to branches and branchIndex. Either object may
        /// still be null when it cannot be found, and AdjustCsetAndBranch receives that null.
        /// </summary>
        static void CompleteLabelInfo(
            List<BrExLabel> labels,
            List<BrExBranch> branches,
            Dictionary<long, BrExBranch> branchIndex,
            Dictionary<long, BrExChangeset> csetIndex)
        {
            foreach (BrExLabel label in labels)
            {
                BrExBranch branch = null;

                if (branchIndex.ContainsKey(label.BranchId))
                {
                    branch = branchIndex[label.BranchId];
                }
                else
                {
                    BrExBranch brExBranch = RetrieveBranchFromServer(
                        label.SourceRepInfo, label.BranchId);

                    if (brExBranch != null)
                    {
                        branch = brExBranch;
                        branches.Add(brExBranch);
                        branchIndex.Add(brExBranch.Id, brExBranch);
                    }
                }

                BrExChangeset cset = null;

                if (csetIndex.ContainsKey(label.LongChangesetId))
                    cset = csetIndex[label.LongChangesetId];

                BrExLabel.BrExTreeLabelFiller.AdjustCsetAndBranch(label, branch, cset);
            }
        }

        /// <summary>
        /// Returns null when BranchCache has no branch with that id in the repository; callers
        /// treat null as "leave the reference unresolved".
        /// </summary>
        static BrExBranch RetrieveBranchFromServer(
            RepositoryInfo repInfo, long brId)
        {
            BranchInfo branchInfo = BranchCache.GetBranch(repInfo, brId);
            if (branchInfo == null)
                return null;

            return BrExBranch.FromBranchInfo(
                repInfo,
                branchInfo,
                GetBranchName.FromFullBranchName(branchInfo.Name),
                GetHierarchyLevel(branchInfo.Name));
        }

        /// <summary>
        /// Merges two lists, keeping every source element in order and appending new elements whose
        /// Guid is not yet present. A dictionary serves as a Guid set, with its values unused. When
        /// source is null or empty, newElements itself is returned, or a fresh list if both are
        /// null.
        /// </summary>
        static List<T> AppendNonExisting<T>(List<T> source, List<T> newElements)
            where T : BrExObject
        {
            if (source == null || source.Count == 0)
                return newElements ?? new List<T>();

            // When newElements is empty, the same source instance is returned instead of a copy.
            if (newElements == null || newElements.Count == 0)
                return source;

            Dictionary<Guid, int> guidIndex = new Dictionary<Guid, int>();

            // Dictionary.Add throws on a repeated key, so source must not hold two elements with
            // the same Guid.
            foreach (T obj in source)
                guidIndex.Add(obj.Guid, 0);

            List<T> ret = new List<T>(source);

            // Guids are added as they are appended, so duplicates inside newElements are also
            // dropped after their first occurrence. For example, source {A} and new {B, A, B}
            // yields {A, B}.
            foreach (T element in newElements)
            {
                if (guidIndex.ContainsKey(element.Guid))
                    continue;

                guidIndex.Add(element.Guid, 0);
                ret.Add(element);
            }
            return ret;
        }

        /// <summary>
        /// Maps each element's numeric Id to the element; a repeated Id makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        static Dictionary<long, T> CreateIndex<T>(List<T> list)
            where T : BrExObject
        {
            Dictionary<long, T> index = new Dictionary<long, T>();
            foreach (T elem in list)
                index.Add(elem.Id, elem);

            return index;
        }

        static void SetRemote<T>(bool value, List<T> list)
            where T : BrExObject
        {
            foreach(T obj in list)
                BrExObject.BrExTreeObjFiller.SetIsRemote(obj, value);
        }

        /// <summary>
        /// Orders branches by InitDate ascending, so the oldest branch comes first.
        /// </summary>
        class BrExBranchDateComparer : IComparer<BrExBranch>
        {
            public int Compare(BrExBranch x, BrExBranch y)
            {
                return x.InitDate.CompareTo(y.InitDate);
            }
        }

        internal class DataSetReader
        {
            /// <summary>
            /// Any value that is not a DateTime, including DBNull, becomes DateTime.MinValue; real
            /// dates are converted to local time.
            /// </summary>
            internal static DateTime GetDate(string fieldName, DataRow row)
            {
                object obj = row[fieldName];
                if (obj is DateTime)
                {
                    return ((DateTime)obj).ToLocalTime();
                }
                return DateTime.MinValue;
            }
            /// <summary>
            /// DBNull maps to long.MinValue as a "no value" marker. Any other value must be a boxed
            /// long, because the unboxing cast throws InvalidCastException for int or other numeric
            /// types.
            /// </summary>
            static long GetLong(object val)
            {
                if (val != DBNull.Value)
                {
                    return (long)val;
                }
                return long.MinValue;
            }
            /// <summary>
            /// DBNull maps to string.Empty; a non-null value that is not a string makes the cast
            /// throw.
            /// </summary>
            static string GetString(object val)
            {
                if (val != DBNull.Value)
                {
                    return (string)val;
                }
                return string.Empty;
            }
            internal static string GetString(string fieldName, DataRow row)
            {
                object val = row[fieldName];
                return GetString(val);
            }
            internal static long GetLong(string fieldName, DataRow row)
            {
                object val = row[fieldName];
                return GetLong(val);
            }
        }

        /// <summary>
        /// Converts branch rows of a DataTable, read by column name, into BrExBranch objects. Null
        /// rows are skipped.
        /// </summary>
        internal static class BrExBranchesFromDataTable
        {
            internal static List<BrExBranch> GetList(
                DataTable table, RepositoryInfo repInfo)
            {
                List<BrExBranch> ret = new List<BrExBranch>();

                foreach (DataRow row in table.Rows)
                {
                    if (row == null)
                        continue;

                    BrExBranch brExBranch = CreateBranch(row, repInfo);
                    if (brExBranch == null)
                    {
                        continue;
                    }
                    ret.Add(brExBranch);
                }
                return ret;
            }

            static BrExBranch CreateBranch(DataRow row, RepositoryInfo repInfo)
            {
                // The as cast yields null when the column is not a string. GetHierarchyLevel below
                // expects a non-empty name, because it reads the first character.
                string name = row["BRNAME"] as string;
                // The same date fills both date arguments of FromParams, and no owner or hidden
                // flag is read from the row, so those are passed as null and false.
                DateTime initDate = DataSetReader.GetDate("BRDATE", row);
                BrExBranch branch = BrExBranch.FromParams(
                    repInfo,
                    DataSetReader.GetLong("BRID", row),
                    GetGuidFromLongs(
                        DataSetReader.GetLong("GUIDHIGH", row),
                        DataSetReader.GetLong("GUIDLOW", row)),
                    name,
                    initDate,
                    initDate,
                    GetHierarchyLevel(name),
                    GetBranchName.FromFullBranchName(name),
                    DataSetReader.GetLong("BRPARENT", row),
                    DataSetReader.GetLong("HEADCS", row),
                    null,
                    false);

                return branch;
            }
        }

        /// <summary>
        /// Converts changeset rows of a DataTable into BrExChangeset objects, reading replication
        /// source and owner columns as strings. Null rows are skipped.
        /// </summary>
        internal static class BrExChangesetFromDataTable
        {
            internal static List<BrExChangeset> GetList(
                DataTable table, RepositoryInfo repInfo)
            {
                List<BrExChangeset> ret = new List<BrExChangeset>();

                foreach (DataRow row in table.Rows)
                {
                    if (row == null)
                        continue;

                    BrExChangeset brExChangeset = CreateChangeset(row, repInfo);
                    ret.Add(brExChangeset);
                }
                return ret;
            }

            static BrExChangeset CreateChangeset(DataRow row, RepositoryInfo repInfo)
            {
                // Missing numeric columns become long.MinValue through DataSetReader, so an absent
                // parent or branch id will not match any entry in the indexes.
                BrExChangeset changeset = BrExChangeset.FromParams(
                    DataSetReader.GetLong("ICHANGESETID", row),
                    DataSetReader.GetLong("IOBJID", row),
                    DataSetReader.GetString("SSERVER", row),
                    DataSetReader.GetString("SREPOSITORY", row),
                    GetGuidFromLongs(
                        DataSetReader.GetLong("IGUIDHIGH", row),
                        DataSetReader.GetLong("IGUIDLOW", row)),
                    DataSetReader.GetDate("DTIMESTAMP", row),
                    repInfo,
                    DataSetReader.GetLong("FIDBRANCH", row),
                    new SEID(DataSetReader.GetString("SEIDDATA", row), false),
                    DataSetReader.GetLong("IPARENTID", row));

                return changeset;
            }
        }

        /// <summary>
        /// Converts label rows of a DataTable into BrExLabel objects, with no owner. Null rows are
        /// skipped.
        /// </summary>
        internal static class BrExLabelsFromDataTable
        {
            internal static List<BrExLabel> GetList(
                 DataTable table, RepositoryInfo repInfo)
            {
                List<BrExLabel> ret = new List<BrExLabel>();

                foreach (DataRow row in table.Rows)
                {
                    if (row == null)
                        continue;

                    BrExLabel brExChangeset = CreateLabel(row, repInfo);
                    ret.Add(brExChangeset);
                }
                return ret;
            }

            static BrExLabel CreateLabel(DataRow row, RepositoryInfo repInfo)
            {
                // BRID and CSETID are read with a direct unboxing cast instead of DataSetReader,
                // so these two columns must hold non-null long values or the cast throws.
                BrExLabel label = BrExLabel.FromParams(
                    repInfo,
                    DataSetReader.GetLong("LBID", row),
                    row["LBNAME"] as string,
                    (long)row["BRID"],
                    GetGuidFromLongs(
                        DataSetReader.GetLong("GUIDHIGH", row),
                        DataSetReader.GetLong("GUIDLOW", row)),
                    (long)row["CSETID"],
                    null);

                return label;
            }
        }

        /// <summary>
        /// Converts merge-link rows of a DataTable into BrExRawLink objects. Each link references
        /// its source and destination by Guid, each rebuilt from a high/low column pair.
        /// </summary>
        internal static class BrExMergeLinksFromDataTable
        {
            internal static List<BrExRawLink> GetList(
                DataTable table, RepositoryInfo repInfo)
            {
                List<BrExRawLink> ret = new List<BrExRawLink>();

                foreach (DataRow row in table.Rows)
                {
                    if (row == null)
                        continue;

                    BrExRawLink brExRawLink = CreateRawLink(row, repInfo);
                    if (brExRawLink != null)
                        ret.Add(brExRawLink);
                }
                return ret;
            }

            static BrExRawLink CreateRawLink(DataRow row, RepositoryInfo repInfo)
            {
                BrExRawLink mergeLink = BrExRawLink.FromParams(repInfo,
                    GetGuidFromLongs(
                        DataSetReader.GetLong("LINKGUIDHIGH", row),
                        DataSetReader.GetLong("LINKGUIDLOW", row)),
                    GetGuidFromLongs(
                        DataSetReader.GetLong("SRCGUIDHIGH", row),
                        DataSetReader.GetLong("SRCGUIDLOW", row)),
                    GetGuidFromLongs(
                        DataSetReader.GetLong("DSTGUIDHIGH", row),
                        DataSetReader.GetLong("DSTGUIDLOW", row)),
                    DataSetReader.GetString("LINKNAME", row));

                return mergeLink;
            }
        }

        /// <summary>
        /// Converts branch records returned by the server into BrExBranch objects, skipping null
        /// entries; here the owner and hidden flag come from the record.
        /// </summary>
        internal static class BrExBranchesFromData
        {
            internal static List<BrExBranch> GetList(
                List<BranchExplorerData.Branch> branches,
                RepositoryInfo repInfo)
            {
                List<BrExBranch> ret = new List<BrExBranch>();

                foreach (BranchExplorerData.Branch branch in branches)
                {
                    if (branch == null)
                        continue;

                    BrExBranch brExBranch = CreateBranch(branch, repInfo);
                    ret.Add(brExBranch);
                }
                return ret;
            }

            static BrExBranch CreateBranch(
                BranchExplorerData.Branch data, RepositoryInfo repInfo)
            {
                // TimeStamp fills both date arguments, mirroring the DataTable path.
                BrExBranch branch = BrExBranch.FromParams(
                    repInfo,
                    data.BrId,
                    GetGuidFromLongs(data.GuidHigh, data.GuidLow),
                    data.FullName,
                    data.TimeStamp,
                    data.TimeStamp,
                    GetHierarchyLevel(data.FullName),
                    GetBranchName.FromFullBranchName(data.FullName),
                    data.ParentBrId,
                    data.HeadCset,
                    data.Owner,
                    data.IsHidden);

                return branch;
            }
        }

        /// <summary>
        /// Converts server changeset records into BrExChangeset objects, skipping null entries;
        /// parent and branch stay as numeric ids until CompleteChangesetInfo resolves them.
        /// </summary>
        internal static class BrExChangesetFromData
        {
            internal static List<BrExChangeset> GetList(
                List<BranchExplorerData.Changeset> changesets,
                RepositoryInfo repInfo)
            {
                List<BrExChangeset> ret = new List<BrExChangeset>();

                foreach (BranchExplorerData.Changeset changeset in changesets)
                {
                    if (changeset == null)
                        continue;

                    BrExChangeset brExChangeset = CreateChangeset(changeset, repInfo);
                    ret.Add(brExChangeset);
                }
                return ret;
            }

            static BrExChangeset CreateChangeset(
                BranchExplorerData.Changeset data, RepositoryInfo repInfo)
            {
                BrExChangeset changeset = BrExChangeset.FromParams(
                    data.CsetId,
                    data.ObjectId,
                    data.ReplicationSourceRepServer,
                    data.ReplicationSourceRepName,
                    GetGuidFromLongs(data.GuidHigh, data.GuidLow),
                    data.TimeStamp,
                    repInfo,
                    data.BrId,
                    data.Owner,
                    data.ParentCsetId);

                return changeset;
            }
        }

        /// <summary>
        /// Converts server label records into BrExLabel objects, skipping null entries; branch and
        /// changeset stay as numeric ids until CompleteLabelInfo resolves them.
        /// </summary>
        internal static class BrExLabelsFromData
        {
            internal static List<BrExLabel> GetList(
                List<BranchExplorerData.Label> labels,
                RepositoryInfo repInfo)
            {
                List<BrExLabel> ret = new List<BrExLabel>();

                foreach (BranchExplorerData.Label label in labels)
                {
                    if (label == null)
                        continue;

                    BrExLabel brExLabel = CreateLabel(label, repInfo);
                    ret.Add(brExLabel);
                }
                return ret;
            }

            static BrExLabel CreateLabel(
                BranchExplorerData.Label data, RepositoryInfo repInfo)
            {
                BrExLabel label = BrExLabel.FromParams(
                    repInfo,
                    data.LabelId,
                    data.Name,
                    data.BrId,
                    GetGuidFromLongs(data.GuidHigh, data.GuidLow),
                    data.CsetId,
                    data.Owner);

                return label;
            }
        }

        /// <summary>
        /// Converts server merge-link records into BrExRawLink objects, skipping null entries;
        /// links already refer to changesets by Guid, so they need no id resolution.
        /// </summary>
        internal static class BrExMergeLinksFromData
        {
            internal static List<BrExRawLink> GetList(
                List<BranchExplorerData.MergeLink> mergeLinks,
                RepositoryInfo repInfo)
            {
                List<BrExRawLink> ret = new List<BrExRawLink>();

                foreach (BranchExplorerData.MergeLink mergeLink in mergeLinks)
                {
                    if (mergeLink == null)
                        continue;

                    BrExRawLink brExRawLink = CreateRawLink(mergeLink, repInfo);
                    ret.Add(brExRawLink);
                }
                return ret;
            }

            static BrExRawLink CreateRawLink(
                BranchExplorerData.MergeLink data, RepositoryInfo repInfo)
            {
                BrExRawLink mergeLink = BrExRawLink.FromParams(repInfo,
                    GetGuidFromLongs(data.GuidHigh, data.GuidLow),
                    GetGuidFromLongs(data.SourceGuidHigh, data.SourceGuidLow),
                    GetGuidFromLongs(data.DestinationGuidHigh, data.DestinationGuidLow),
                    data.Name);

                return mergeLink;
            }
        }

        /// <summary>
        /// Rebuilds a Guid from two 64-bit halves: the bytes of low fill positions 0–7 and the
        /// bytes of high fill positions 8–15, in BitConverter's machine byte order. On a
        /// little-endian machine, high 0 and low 1 give bytes 01 00 … 00, which the Guid byte
        /// constructor reads as 00000001-0000-0000-0000-000000000000.
        /// </summary>
        public static Guid GetGuidFromLongs(long high, long low)
        {
            byte[] objGuid = new byte[16];
            byte[] guidHighBytes = BitConverter.GetBytes(high);
            byte[] guidLowBytes = BitConverter.GetBytes(low);
            // Both arrays are 8 bytes long, so using guidHighBytes.Length for both copies moves
            // exactly 8 bytes each time.
            Array.Copy(guidHighBytes, 0, objGuid, 8, guidHighBytes.Length);
            Array.Copy(guidLowBytes, 0, objGuid, 0, guidHighBytes.Length);
            return new Guid(objGuid);
        }

        /// <summary>
        /// Depth of a branch in its path: the number of '/'-separated pieces, minus one when the
        /// name starts with '/' because Split then yields a leading empty piece. "/main" gives 2 −
        /// 1 = 1, and "/main/task" gives 3 − 1 = 2. The name must be non-empty, since the first
        /// character is read.
        /// </summary>
        static int GetHierarchyLevel(string branchFullName)
        {
            int hLevelCorrector = 0;
            if (branchFullName[0] == '/')
                hLevelCorrector = -1;

            string[] pathPieces = branchFullName.Split('/');
            return pathPieces.Length + hLevelCorrector;
        }

        /// <summary>
        /// Shared logger used for the fetch and sort timings; the values logged are
        /// Environment.TickCount differences in milliseconds.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("BranchExplorer");
        /// <summary>
        /// Default DataFromServer implementation, which talks to the live servers.
        /// </summary>
        class GetFromServer : IGetDataFromServer
        {
            List<RepositoryInfo> IGetDataFromServer.GetRepositoryInfos(List<RepositorySpec> repSpecs)
            {
                List<RepositoryInfo> ret = new List<RepositoryInfo>();

                SpecResolver specResolver = new SpecResolver();
                foreach (RepositorySpec repSpec in repSpecs)
                {
                    // Specs that do not resolve yield null and are dropped, so the result can be
                    // shorter than repSpecs or empty.
                    RepositoryInfo repInfo =specResolver.GetRepInfo(repSpec, false);

                    if (repInfo != null)
                        ret.Add(repInfo);
                }
                return ret;
            }

            /// <summary>
            /// Asks the server hosting the repository for Branch Explorer data within the given UTC
            /// tick range, passing the options through unchanged.
            /// </summary>
            BranchExplorerData IGetDataFromServer.GetBrExDataFromServer(
                RepositoryInfo repInfo, long utcStartTicks, long utcEndTicks, BranchExplorerOptions options)
            {
                CM.Interfaces.IItemHandler itemHandler =
                    CmConnection.Get().GetItemHandler(repInfo.Server);

                return itemHandler.GetBranchExplorer(
                    repInfo.Id, utcStartTicks, utcEndTicks, options);
            }
        }
    }
}
