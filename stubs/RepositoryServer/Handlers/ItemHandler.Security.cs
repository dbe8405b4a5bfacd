// STAND-IN: purge and archive on the stand-in repository server (stubs/RepositoryServer).
// A purge request takes, per file type, the file revisions of that extension made before its
// date, less those that a branch head loads; executing it replaces their data with the purged
// mark. Archiving replaces the data of the revisions with the archived mark (where the client
// wrote it: volume, comment, file name); restoring takes the data back in the client's
// transaction. Both marks are the code's own external data blocks.
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Stubs.RepositoryServer
{
    partial class ItemHandler
    {
        public void ArchiveData(uint orgId, RepId repId, ArchiveSegment[] segments, Guid volume,
            string comment, string baseFileName, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                mStore.CheckWritable();
                RepositoryData rep = mStore.GetRepository(repId);
                rep.OnCommit(trId, () =>
                {
                    foreach (ArchiveSegment s in segments)
                        SetExternalData(rep, s.RevId, s.Segment, s.bLast, ExternalDataInfo.Create(
                            volume, comment, baseFileName, repId, s.RevId));
                });
            }
        }

        public void UnarchiveData(uint orgId, RepId repId, long[] revIds, Guid trId, SEID user,
            string clientMachine)
        {
            lock (mStore)
            {
                mStore.CheckWritable();
                RepositoryData rep = mStore.GetRepository(repId);
                rep.OnCommit(trId, () =>
                {
                    foreach (long revId in revIds)
                        rep.RevisionData.Remove(revId);
                });
            }
        }

        public void SetObjectData(uint orgId, RepId repId, long revId, BaseObjectDataInfo data,
            ulong segment, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                rep.OnCommit(trId, () => Segments(rep, revId)[segment] = data);
            }
        }

        public Guid RegisterPurgeRequest(uint orgId, RepId repId,
            List<PurgeFileTypeRequest> fileTypes, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                mStore.CheckWritable();
                RepositoryData rep = mStore.GetRepository(repId);
                PurgeRequest purge = new PurgeRequest();
                purge.RepId = repId;
                purge.CalculationUtc = DateTime.UtcNow;
                purge.Report = new PurgeReport();
                purge.Report.Id = Guid.NewGuid();
                purge.Report.Status = PurgeStatus.ReadyToPurge;
                purge.Report.RepositoryName = rep.Info.Name;
                purge.Report.Owner = new SEID(user.Data, false);
                purge.Report.FileTypes = new List<PurgeReport.FileType>();

                HashSet<long> loaded = new HashSet<long>();
                foreach (BranchInfo br in rep.Branches)
                    AddRevisions(rep.GetTree(br.Changeset), loaded);

                foreach (PurgeFileTypeRequest request in fileTypes)
                    purge.Report.FileTypes.Add(CalculateFileType(rep, request, loaded, purge));

                mStore.Purges.Add(purge);
                return purge.Report.Id;
            }
        }

        public PurgeReport GetPurgeReport(uint orgId, Guid purgeId, PurgeReportOptions options,
            Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                PurgeRequest purge = mStore.Purges.Find(p => p.Report.Id == purgeId);
                if (purge == null)
                    return null;

                PurgeReport report = purge.Report;
                return new PurgeReport
                {
                    Id = report.Id,
                    Status = report.Status,
                    RepositoryName = report.RepositoryName,
                    Owner = report.Owner,
                    FinishedUtcTimeStamp = report.FinishedUtcTimeStamp,
                    FileTypes = report.FileTypes.ConvertAll(f => new PurgeReport.FileType
                    {
                        Extension = f.Extension,
                        NumRevisions = f.NumRevisions,
                        StorageSizeInBytes = f.StorageSizeInBytes,
                        Items = (options & PurgeReportOptions.IncludeItems) == 0
                            ? null : f.Items.ConvertAll(i => new PurgeReport.Item
                            {
                                Path = i.Path,
                                NumRevisions = i.NumRevisions,
                                StorageSizeInBytes = i.StorageSizeInBytes,
                                Revisions = options == PurgeReportOptions.IncludeRevisions
                                    ? i.Revisions : null
                            })
                    })
                };
            }
        }

        public bool TryExecutePurge(uint orgId, Guid purgeId, Guid trId, SEID user,
            string clientMachine)
        {
            lock (mStore)
            {
                mStore.CheckWritable();
                PurgeRequest purge = mStore.Purges.Find(p => p.Report.Id == purgeId);
                if (purge == null || purge.Report.Status != PurgeStatus.ReadyToPurge)
                    return false;
                if (purge.Report.Owner.Data != user.Data)
                    throw new CmException("PURGE_CAN_ONLY_BE_EXECUTED_BY_ITS_OWNER");

                purge.StartUtc = DateTime.UtcNow;
                RepositoryData rep = mStore.GetRepository(purge.RepId);
                foreach (long revId in purge.RevisionIds)
                {
                    rep.RevisionData.Remove(revId);
                    SetExternalData(rep, revId, 0, true, ExternalDataInfo.Create(
                        ExternalDataInfo.PURGE_VOLUME, string.Empty, purgeId.ToString(),
                        purge.RepId, revId));
                }
                purge.Report.Status = PurgeStatus.PurgeCompleted;
                purge.Report.FinishedUtcTimeStamp = DateTime.UtcNow;
                return true;
            }
        }

        public bool TryUnregisterPurgeRequest(uint orgId, Guid purgeId, Guid trId, SEID user,
            string clientMachine)
        {
            lock (mStore)
            {
                mStore.CheckWritable();
                PurgeRequest purge = mStore.Purges.Find(p => p.Report.Id == purgeId);
                if (purge == null || purge.Report.Status != PurgeStatus.ReadyToPurge)
                    return false;
                if (purge.Report.Owner.Data != user.Data)
                    throw new CmException("PURGE_CAN_ONLY_BE_DELETED_BY_ITS_OWNER");
                return mStore.Purges.Remove(purge);
            }
        }

        public PurgeHistoryResult GetPurgeHistory(uint orgId, int start, int limit, OrderType sort,
            PurgeHistoryOptions options, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                List<PurgeRequest> purges = new List<PurgeRequest>(mStore.Purges);
                if (sort == OrderType.Desc)
                    purges.Reverse();

                PurgeHistoryResult result = new PurgeHistoryResult();
                result.Start = start;
                result.Limit = limit;
                result.Total = purges.Count;
                result.History = new List<PurgeHistoryEntry>();
                for (int i = start; i < purges.Count && i - start < limit; i++)
                    result.History.Add(HistoryEntry(purges[i]));
                return result;
            }
        }

        // All the fields, whatever the options ask (the message writes each of them).
        static PurgeHistoryEntry HistoryEntry(PurgeRequest purge)
        {
            PurgeHistoryEntry entry = new PurgeHistoryEntry();
            entry.Id = purge.Report.Id;
            entry.Status = purge.Report.Status;
            entry.RepositoryName = purge.Report.RepositoryName;
            entry.Owner = purge.Report.Owner;
            entry.CalculationUtcTimeStamp = purge.CalculationUtc;
            entry.StartUtcTimeStamp = purge.StartUtc;
            entry.EndUtcTimeStamp = purge.Report.FinishedUtcTimeStamp;
            entry.FileTypes = purge.Report.FileTypes.ConvertAll(f => new PurgeHistoryEntry.FileType
            {
                Extension = f.Extension,
                NumRevisions = f.NumRevisions,
                StorageSizeInBytes = f.StorageSizeInBytes
            });
            return entry;
        }

        // The revisions of one file type to purge, grouped by item.
        PurgeReport.FileType CalculateFileType(RepositoryData rep, PurgeFileTypeRequest request,
            HashSet<long> loaded, PurgeRequest purge)
        {
            PurgeReport.FileType result = new PurgeReport.FileType();
            result.Extension = request.Extension;
            result.Items = new List<PurgeReport.Item>();

            List<RevisionInfo> revisions = new List<RevisionInfo>(rep.Revisions.Values);
            revisions.Sort((a, b) => a.Id.CompareTo(b.Id));
            foreach (RevisionInfo rev in revisions)
            {
                TreeNode node, parent;
                TreeNode tree = rev.Type == EnumRevisionType.enDirectory
                    ? null : rep.GetTree(rev.Changeset);
                string path = tree == null
                    ? null : TreePaths.FindItem(tree, rev.ItemId, out node, out parent);
                if (path == null || loaded.Contains(rev.Id)
                    || rev.UtcTimeStamp >= request.BeforeDateUtc
                    || !path.EndsWith(request.Extension, StringComparison.OrdinalIgnoreCase)
                    || purge.RevisionIds.Contains(rev.Id))
                    continue;

                PurgeReport.Item item = result.Items.Find(i => i.Path == path);
                if (item == null)
                {
                    item = new PurgeReport.Item();
                    item.Path = path;
                    item.Revisions = new List<PurgeReport.Revision>();
                    result.Items.Add(item);
                }

                long size = 0;
                SortedDictionary<ulong, BaseObjectDataInfo> segments;
                if (rep.RevisionData.TryGetValue(rev.Id, out segments))
                {
                    foreach (BaseObjectDataInfo segment in segments.Values)
                        size += segment.Data == null ? 0 : segment.Data.Length;
                }
                ChangesetInfo cset = rep.FindChangeset(rev.Changeset);
                item.Revisions.Add(new PurgeReport.Revision
                {
                    Id = (int)rev.Id,
                    StorageSizeInBytes = size,
                    ChangesetId = (int)rev.Changeset,
                    CreationUtcTimeStamp = rev.UtcTimeStamp,
                    Comment = cset == null ? null : cset.Comment,
                    BranchName = rep.FindBranch(rev.BranchId).Name,
                    Owner = rev.Owner
                });
                item.NumRevisions++;
                item.StorageSizeInBytes += size;
                result.NumRevisions++;
                result.StorageSizeInBytes += size;
                purge.RevisionIds.Add(rev.Id);
            }
            return result;
        }

        static void AddRevisions(TreeNode node, HashSet<long> revIds)
        {
            if (node == null)
                return;
            if (node.RevInfo != null)
                revIds.Add(node.RevInfo.Id);
            if (node.HasChildren)
            {
                foreach (TreeNode child in node.Children)
                    AddRevisions(child, revIds);
            }
        }

        static void SetExternalData(RepositoryData rep, long revId, ulong segment, bool bLast,
            ExternalDataInfo info)
        {
            ObjectDataInfo data = new ObjectDataInfo();
            data.Data = info.ToByteArray();
            data.CompressionType = EnumCompressionType.NoneExternal;
            data.bLastSegment = bLast;
            Segments(rep, revId)[segment] = data;
        }

        static SortedDictionary<ulong, BaseObjectDataInfo> Segments(RepositoryData rep, long revId)
        {
            SortedDictionary<ulong, BaseObjectDataInfo> segments;
            if (!rep.RevisionData.TryGetValue(revId, out segments))
            {
                segments = new SortedDictionary<ulong, BaseObjectDataInfo>();
                rep.RevisionData[revId] = segments;
            }
            return segments;
        }
    }
}
