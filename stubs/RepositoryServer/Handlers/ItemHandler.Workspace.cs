// STAND-IN: the tree, changeset, revision-data and checkin calls of the stand-in repository
// server (stubs/RepositoryServer) that the workspace jobs make: changeset lookups, the tree of a
// changeset or of a branch head (cloaked by the rules the client sends), new object ids, the
// upload and download of file data and the checkin of a changed tree.
using System;
using System.Collections.Generic;

using Codice.Client.Common.Cloaked;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Stubs.RepositoryServer
{
    partial class ItemHandler
    {
        // The server side reads the checked-in trees as plain changed nodes.
        static ItemHandler()
        {
            SerializedTreeChangedNode.SetNodeCreator(new ChangedNodeCreator());
        }

        public ChangesetInfo GetChangesetInfo(
            uint orgId, RepId repId, long csNumber, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).FindChangeset(csNumber);
        }

        public ChangesetInfo GetChangesetInfo(
            uint orgId, RepId repId, Guid csGuid, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).Changesets.Find(c => c.GUID == csGuid);
        }

        public ChangesetInfo GetLastChangesetOnBranch(
            uint orgId, RepId repId, long brId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                BranchInfo branch = rep.FindBranch(brId);
                return branch == null ? null : rep.FindChangeset(branch.Changeset);
            }
        }

        public TreeNode GetChangesetTree(
            uint orgId, RepId repId, long csetNumber, string cmpath, TreeOptions options,
            Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return GetTree(mStore.GetRepository(repId), csetNumber, cmpath, options);
        }

        public TreeNode GetChangesetCloakedTree(
            uint orgId, RepId repId, long csetNumber, string cmpath, TreeOptions treeOptions,
            List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions,
            Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                return TreeCloaker.CloakTree(cmpath,
                    GetTree(mStore.GetRepository(repId), csetNumber, cmpath, treeOptions),
                    mountPath, cloakedRules);
            }
        }

        public SelectorContent GetLastChangesetTreeOnBranch(
            uint orgId, RepId repId, long brId, string cmpath, TreeOptions options,
            Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                BranchInfo branch = rep.FindBranch(brId);
                if (branch == null)
                    return null;

                SelectorContent result = new SelectorContent();
                result.ChangesetId = branch.Changeset;
                result.Tree = GetTree(rep, branch.Changeset, cmpath, options);
                // None for a path the branch doesn't hold.
                return result.Tree == null ? null : result;
            }
        }

        public SelectorContent GetLastChangesetCloakedTreeOnBranch(
            uint orgId, RepId repId, long brId, string cmpath, TreeOptions treeOptions,
            List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions,
            Guid trId, SEID user, string clientMachine)
        {
            SelectorContent result = GetLastChangesetTreeOnBranch(
                orgId, repId, brId, cmpath, treeOptions, trId, user, clientMachine);
            if (result != null)
                result.Tree = TreeCloaker.CloakTree(cmpath, result.Tree, mountPath, cloakedRules);
            return result;
        }

        public List<long> GetNewRepositoryIds(
            uint orgId, RepId repId, int size, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                List<long> result = new List<long>();
                for (int i = 0; i < size; i++)
                    result.Add(rep.NewObjectId());
                return result;
            }
        }

        public void SetObjectsData(
            uint orgId, RepId repId, long[] revId, BaseObjectDataInfo[] data, ulong[] segment,
            Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                for (int i = 0; i < revId.Length; i++)
                {
                    SortedDictionary<ulong, BaseObjectDataInfo> segments;
                    if (!rep.RevisionData.TryGetValue(revId[i], out segments))
                        rep.RevisionData[revId[i]] = segments = new SortedDictionary<ulong, BaseObjectDataInfo>();
                    segments[segment[i]] = data[i];
                }
            }
        }

        public void RemoveFilesData(
            uint orgId, RepId repId, long[] revIds, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                foreach (long revId in revIds)
                    rep.RevisionData.Remove(revId);
            }
        }

        public DataPacket GetObjectsData(
            uint orgId, RepId repId, long[] revIds, EnumDataType[] types, ulong[] segments,
            Guid trId, SEID user, string clientMachine)
        {
            DataPacket packet = new DataPacket();
            DataPacketWriter writer = packet.GetWriter();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                for (int i = 0; i < revIds.Length; i++)
                {
                    SortedDictionary<ulong, BaseObjectDataInfo> data;
                    BaseObjectDataInfo segment;
                    if (!rep.RevisionData.TryGetValue(revIds[i], out data) ||
                        !data.TryGetValue(segments[i], out segment))
                        continue;

                    writer.WriteData(revIds[i], (short)segment.CompressionType, segments[i],
                        segment.bLastSegment, segment.Data ?? new byte[0]);
                }
            }
            writer.EndWrite();
            return packet;
        }

        public CheckInResult CheckInLegacyHashSupport(
            uint orgId, RepId repId, long brId, ChangedNode changedTree, CheckinSource ciSource,
            CheckinOptions options, SEID author, Guid trId, SEID user, string clientMachine)
        {
            return CheckIn(orgId, repId, brId, changedTree, ciSource, options,
                author, trId, user, clientMachine);
        }

        public CheckInResult CheckIn(
            uint orgId, RepId repId, long brId, ChangedNode changedTree, CheckinSource ciSource,
            CheckinOptions options, SEID author, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            if (brId == -1)
                return Shelve(repId, changedTree, ciSource, user);

            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                BranchInfo branch = rep.FindBranch(brId);
                if (branch == null)
                    throw new CmException("BRANCH_NOT_FOUND", brId.ToString());

                long head = branch.Changeset;
                // A branch without changesets of its own takes the parent its first checkin names.
                if (ciSource.parentCset >= 0 && !rep.Changesets.Exists(c => c.BranchId == branch.Id))
                    head = ciSource.parentCset;
                if (ciSource.parentCset >= 0 && ciSource.parentCset != head &&
                    (options & CheckinOptions.SkipCheckMergeNeeded) == 0)
                    throw new CmMergeNeededException("cs:" + head, "cs:" + ciSource.parentCset);

                SEID owner = new SEID((author ?? user).Data, false);
                long number = rep.TakeChangesetNumber(ciSource.newCsetId);
                TreeCheckin checkin = new TreeCheckin(
                    rep, head, ciSource.parentCset, number, branch.Id, owner);
                checkin.CheckBaseRevisions = (options & CheckinOptions.SkipCheckMergeNeeded) == 0;

                TreeNode result;
                TreeNode tree = checkin.Apply(rep.GetTree(head), changedTree, out result);

                ChangesetInfo cset = new ChangesetInfo();
                rep.Init(cset, rep.NewObjectId(), Guid.NewGuid(), ciSource.utcTimeTicks > 0
                    ? new DateTime((long)ciSource.utcTimeTicks, DateTimeKind.Utc) : DateTime.UtcNow);
                cset.Owner = owner;
                cset.ChangesetId = number;
                cset.BranchId = branch.Id;
                cset.RootRevId = tree.RevInfo.Id;
                cset.ParentId = head;
                cset.Comment = ciSource.comment;
                cset.bIsComplete = true;

                rep.OnCommit(trId, () => Commit(rep, branch, cset, tree, checkin));
                rep.OnCommit(trId, () => rep.AddMergeLinks(number, branch.Id, ciSource.pendingMergeLinks));

                CheckInResult ciResult = new CheckInResult();
                ciResult.Tree = result;
                ciResult.CreatedChangesetId = number;
                ciResult.CreatedChangesets = string.Format("cs:{0}@br:{1}@rep:{2}@repserver:{3}",
                    number, branch.Name, rep.Info.Name, mStore.ServerName);
                return ciResult;
            }
        }

        public CheckinException[] TryCheckInLegacyHashSupport(
            uint orgId, RepId repId, long brId, ChangedNode changedTree, TryCheckinSource tryCiSource,
            TryCheckinOptions options, Guid trId, SEID user, string clientMachine)
        {
            return TryCheckIn(orgId, repId, brId, changedTree, tryCiSource, options, trId, user, clientMachine);
        }

        // A checkin tried on the head of the branch and dropped: the merge it needs is thrown,
        // what it can't apply is answered.
        public CheckinException[] TryCheckIn(
            uint orgId, RepId repId, long brId, ChangedNode changedTree, TryCheckinSource tryCiSource,
            TryCheckinOptions options, Guid trId, SEID user, string clientMachine)
        {
            if (brId == -1)
                return TryShelve(repId, changedTree, tryCiSource, user);

            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                BranchInfo branch = rep.FindBranch(brId);
                if (branch == null)
                    throw new CmException("BRANCH_NOT_FOUND", brId.ToString());
                if (tryCiSource.loadedChangesetId != branch.Changeset)
                    throw new CmMergeNeededException(
                        "cs:" + branch.Changeset, "cs:" + tryCiSource.loadedChangesetId);

                TreeNode result;
                try
                {
                    new TreeCheckin(rep, branch.Changeset, tryCiSource.loadedChangesetId, -1, brId, user)
                        .Apply(rep.GetTree(branch.Changeset), changedTree, out result);
                }
                catch (CmMergeNeededException)
                {
                    throw;
                }
                catch (CmException e)
                {
                    return new CheckinException[] { new CheckinException(changedTree.ItemId, e) };
                }
                return new CheckinException[0];
            }
        }

        public LockRule GetLockRule(
            uint orgId, string repname, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                List<string> rules;
                return mStore.LockRules.TryGetValue(repname, out rules) ?
                    new LockRule(string.Join("\n", rules), new List<string>()) : null;
            }
        }

        static void Commit(
            RepositoryData rep, BranchInfo branch, ChangesetInfo cset, TreeNode tree, TreeCheckin checkin)
        {
            foreach (ItemInfo item in checkin.NewItems)
                rep.Items[item.Id] = item;
            foreach (RevisionInfo rev in checkin.NewRevisions)
                rep.Revisions[rev.Id] = rev;
            foreach (KeyValuePair<long, long> copy in checkin.DataOf)
            {
                SortedDictionary<ulong, BaseObjectDataInfo> data;
                if (rep.RevisionData.TryGetValue(copy.Value, out data))
                    rep.RevisionData[copy.Key] = data;
            }

            rep.Changesets.Add(cset);
            rep.SetTree(cset.ChangesetId, tree);
            branch.Changeset = cset.ChangesetId;
        }

        // A copy of the tree under cmpath (only its directories with OnlyDirectories).
        static TreeNode GetTree(RepositoryData rep, long csetNumber, string cmpath, TreeOptions options)
        {
            TreeNode root = rep.GetTree(csetNumber);
            if (root == null)
                return null;

            return TreePaths.Copy(TreePaths.Find(root, cmpath),
                (options & TreeOptions.OnlyDirectories) != 0);
        }
    }
}
