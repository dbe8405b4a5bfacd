// STAND-IN: the replication package of the stand-in repository server (stubs/RepositoryServer):
// the metadata of a set of changesets (a branch with every changeset its trees and merges come
// from, or the whole repository), as StartGetPackage hands it out and ImportPackage/StartFetch/
// StartPush take it in. The header, the index and the revision list are laid out as the
// client's package reader reads them (the client appends the revision data after the metadata);
// the other sections are the stand-in's own: branches, items, changesets, the labels on them,
// each changeset's tree, the GUID and owner of each object, and the merge links. Importing maps
// every object by its GUID (the root changeset and root item of any repository stand for each
// other) and adds the changesets and labels the destination lacks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Tree;

namespace Stubs.RepositoryServer
{
    public class ReplicationPackage
    {
        public readonly List<BranchInfo> Branches = new List<BranchInfo>();
        public readonly List<ItemInfo> Items = new List<ItemInfo>();
        public readonly List<ChangesetInfo> Changesets = new List<ChangesetInfo>();
        public readonly List<MarkerInfo> Labels = new List<MarkerInfo>();
        public readonly List<RevisionInfo> Revisions = new List<RevisionInfo>();
        public readonly Dictionary<long, TreeNode> Trees = new Dictionary<long, TreeNode>();
        // changeset -> the merge links its checkin recorded.
        public readonly Dictionary<long, List<PendingMergeLink>> MergeLinks =
            new Dictionary<long, List<PendingMergeLink>>();

        // The changesets of the branch (all of them for none) and those their trees come from.
        public static ReplicationPackage Collect(RepositoryData rep, BranchInfo branch)
        {
            ReplicationPackage result = new ReplicationPackage();
            Stack<long> pending = new Stack<long>();
            foreach (ChangesetInfo cset in rep.Changesets)
            {
                if (branch == null || cset.BranchId == branch.Id)
                    pending.Push(cset.ChangesetId);
            }

            HashSet<long> revs = new HashSet<long>();
            while (pending.Count > 0)
            {
                ChangesetInfo cset = rep.FindChangeset(pending.Pop());
                if (cset == null || result.Trees.ContainsKey(cset.ChangesetId))
                    continue;

                result.Changesets.Add(cset);
                result.Trees[cset.ChangesetId] = rep.GetTree(cset.ChangesetId);
                pending.Push(cset.ParentId);
                List<PendingMergeLink> links;
                if (rep.MergeLinks.TryGetValue(cset.ChangesetId, out links))
                {
                    result.MergeLinks[cset.ChangesetId] = links;
                    foreach (PendingMergeLink link in links)
                        pending.Push(link.SourceChangesetId);
                }
                TreePaths.Walk(rep.GetTree(cset.ChangesetId), "/", (path, node) =>
                {
                    pending.Push(node.RevInfo.Changeset);
                    if (revs.Add(node.RevInfo.Id))
                        result.Revisions.Add(node.RevInfo);
                });
            }

            result.Changesets.Sort((a, b) => a.ChangesetId.CompareTo(b.ChangesetId));
            result.Labels.AddRange(rep.Labels.FindAll(l => result.Trees.ContainsKey(l.Changeset)));
            foreach (ChangesetInfo cset in result.Changesets)
            {
                BranchInfo br = rep.FindBranch(cset.BranchId);
                if (!result.Branches.Contains(br))
                    result.Branches.Add(br);
            }
            foreach (RevisionInfo rev in result.Revisions)
            {
                if (!result.Items.Contains(rep.Items[rev.ItemId]))
                    result.Items.Add(rep.Items[rev.ItemId]);
            }
            return result;
        }

        public byte[] Write(RepositoryInfo repInfo, string server)
        {
            MemoryStream stream = new MemoryStream();
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            writer.WriteString(PackageConst.GetVersionString(1));

            ReplicationOperationInfo source = new ReplicationOperationInfo();
            source.RepId = repInfo.Id;
            source.bPackage = true;
            source.Source = new ReplicationSourceInfo();
            source.Source.GUID = repInfo.GUID;
            source.Source.Server = server;
            source.Source.RepositoryName = repInfo.Name;
            ReplicationSourceInfoSerializer.SerializeReplicationInfo(writer, source);

            long sizePosition = stream.Position;
            writer.WriteUInt32(0);
            long indexPosition = stream.Position;
            long[] index = new long[IndexEntries];
            foreach (long entry in index)
                writer.WriteInt64(entry);

            WriteRevisions(writer);

            index[(int)ObjectIndex.Branches] = stream.Position;
            writer.WriteUInt32((uint)Branches.Count);
            foreach (BranchInfo branch in Branches)
                mSer.SerializeBranchInfo(branch, writer);

            index[(int)ObjectIndex.Items] = stream.Position;
            writer.WriteUInt32((uint)Items.Count);
            foreach (ItemInfo item in Items)
                mSer.SerializeItemInfo(item, writer);

            index[(int)ObjectIndex.Changesets] = stream.Position;
            writer.WriteUInt32((uint)Changesets.Count);
            foreach (ChangesetInfo cset in Changesets)
                mSer.SerializeChangesetInfo(cset, writer);

            index[(int)ObjectIndex.Labels] = stream.Position;
            writer.WriteUInt32((uint)Labels.Count);
            foreach (MarkerInfo label in Labels)
                mSer.SerializeMarkerInfo(label, writer);

            index[(int)ObjectIndex.TreeNodes] = stream.Position;
            writer.WriteUInt32((uint)Changesets.Count);
            foreach (ChangesetInfo cset in Changesets)
            {
                writer.WriteInt64(cset.ChangesetId);
                WriteNode(writer, Trees[cset.ChangesetId]);
            }

            List<RepObjectInfo> objects = new List<RepObjectInfo>();
            objects.AddRange(Branches);
            objects.AddRange(Items);
            objects.AddRange(Revisions);
            objects.AddRange(Changesets);
            objects.AddRange(Labels);
            index[(int)ObjectIndex.ReplicatedObjects] = stream.Position;
            writer.WriteUInt32((uint)objects.Count);
            foreach (RepObjectInfo obj in objects)
            {
                writer.WriteInt64(obj.Id);
                SerializedObjectManager.SerializeGUID(obj.GUID, writer);
                writer.WriteString(obj.Owner == null ? string.Empty : obj.Owner.Data);
            }

            index[(int)ObjectIndex.LinkReals] = stream.Position;
            writer.WriteUInt32((uint)MergeLinks.Count);
            foreach (KeyValuePair<long, List<PendingMergeLink>> links in MergeLinks)
            {
                writer.WriteInt64(links.Key);
                writer.WriteUInt32((uint)links.Value.Count);
                foreach (PendingMergeLink link in links.Value)
                {
                    writer.WriteInt64(link.SourceChangesetId);
                    writer.WriteInt64(link.BaseChangesetId);
                    writer.WriteByte((byte)link.MergeType);
                }
            }

            long size = stream.Position;
            stream.Position = sizePosition;
            writer.WriteUInt32((uint)size);
            stream.Position = indexPosition;
            foreach (long entry in index)
                writer.WriteInt64(entry);
            writer.Flush();
            return stream.ToArray();
        }

        public static ReplicationPackage Read(byte[] metadata)
        {
            ReplicationPackage result = new ReplicationPackage();
            MemoryStream stream = new MemoryStream(metadata);
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);
            PackageConst.AssertValidVersion(reader.ReadString());
            ReplicationSourceInfoSerializer.DeserializeReplicationInfo(reader);
            reader.ReadUInt32();
            for (int i = 0; i < IndexEntries; i++)
                reader.ReadInt64();

            uint count = reader.ReadUInt32();
            for (uint i = 0; i < count; i++)
            {
                RevisionInfo rev = result.mSer.DeserializeRevisionInfo(
                    false, SerializeHashInfo.Options.UseBinary, reader);
                result.Revisions.Add(rev);
                if (rev.Type != EnumRevisionType.enDirectory)
                    continue;
                uint children = reader.ReadUInt32();
                for (uint c = 0; c < children; c++)
                    new BaseChildItemSerializer().ReadChild(reader);
            }

            count = reader.ReadUInt32();
            for (uint i = 0; i < count; i++)
                result.Branches.Add((BranchInfo)result.mSer.DeserializeBranchInfo(reader));
            count = reader.ReadUInt32();
            for (uint i = 0; i < count; i++)
                result.Items.Add((ItemInfo)result.mSer.DeserializeItemInfo(reader));
            count = reader.ReadUInt32();
            for (uint i = 0; i < count; i++)
                result.Changesets.Add((ChangesetInfo)result.mSer.DeserializeChangesetInfo(reader));
            count = reader.ReadUInt32();
            for (uint i = 0; i < count; i++)
                result.Labels.Add((MarkerInfo)result.mSer.DeserializeMarkerInfo(reader));

            Dictionary<long, RevisionInfo> revs = new Dictionary<long, RevisionInfo>();
            foreach (RevisionInfo rev in result.Revisions)
                revs[rev.Id] = rev;
            count = reader.ReadUInt32();
            for (uint i = 0; i < count; i++)
            {
                long cset = reader.ReadInt64();
                result.Trees[cset] = ReadNode(reader, revs);
            }

            List<RepObjectInfo> objects = new List<RepObjectInfo>();
            objects.AddRange(result.Branches);
            objects.AddRange(result.Items);
            objects.AddRange(result.Revisions);
            objects.AddRange(result.Changesets);
            objects.AddRange(result.Labels);
            count = reader.ReadUInt32();
            for (int i = 0; i < count; i++)
            {
                RepObjectInfo obj = objects[i];
                reader.ReadInt64();
                obj.GUID = SerializedObjectManager.DeserializeGUID(reader);
                obj.Owner = new SEID(reader.ReadString(), false);
            }

            count = reader.ReadUInt32();
            for (uint i = 0; i < count; i++)
            {
                List<PendingMergeLink> links = result.MergeLinks[reader.ReadInt64()] =
                    new List<PendingMergeLink>();
                uint linkCount = reader.ReadUInt32();
                for (uint l = 0; l < linkCount; l++)
                {
                    long source = reader.ReadInt64();
                    long baseCset = reader.ReadInt64();
                    links.Add(new PendingMergeLink(baseCset, source, (MergeType)reader.ReadByte()));
                }
            }
            return result;
        }

        // package revision id -> the revision Import made for it, whose data comes with AddData.
        public readonly Dictionary<long, long> NewRevisions = new Dictionary<long, long>();

        // Adds the objects the repository lacks.
        public ReplicatedDataInfo Import(RepositoryData rep)
        {
            ReplicatedDataInfo info = new ReplicatedDataInfo();
            info.CreatedBranches = new ArrayList();
            Dictionary<long, BranchInfo> branches = new Dictionary<long, BranchInfo>();
            Dictionary<long, long> items = new Dictionary<long, long>();
            Dictionary<long, RevisionInfo> revs = new Dictionary<long, RevisionInfo>();
            Dictionary<long, long> csets = new Dictionary<long, long>();

            Dictionary<Guid, RevisionInfo> revsByGuid = new Dictionary<Guid, RevisionInfo>();
            foreach (RevisionInfo rev in rep.Revisions.Values)
                revsByGuid[rev.GUID] = rev;
            Dictionary<Guid, ItemInfo> itemsByGuid = new Dictionary<Guid, ItemInfo>();
            foreach (ItemInfo item in rep.Items.Values)
                itemsByGuid[item.GUID] = item;

            foreach (BranchInfo srcBranch in Branches)
            {
                BranchInfo branch = rep.FindBranch(srcBranch.GUID);
                if (branch == null)
                {
                    branch = new BranchInfo(srcBranch.Name);
                    rep.Init(branch, rep.NewObjectId(), srcBranch.GUID, srcBranch.UtcTimeStamp);
                    branch.Owner = srcBranch.Owner;
                    branch.Comment = srcBranch.Comment;
                    branch.Changeset = 0;
                    rep.Branches.Add(branch);
                    info.CreatedBranches.Add(branch);
                }
                branches[srcBranch.Id] = branch;
            }

            foreach (ChangesetInfo srcCset in Changesets)
            {
                ChangesetInfo cset = srcCset.ParentId < 0
                    ? rep.FindChangeset(0) : rep.Changesets.Find(c => c.GUID == srcCset.GUID);
                if (cset != null)
                {
                    csets[srcCset.ChangesetId] = cset.ChangesetId;
                    if (srcCset.ParentId < 0)
                    {
                        RevisionInfo root = rep.Revisions[cset.RootRevId];
                        revs[srcCset.RootRevId] = root;
                        items[Trees[srcCset.ChangesetId].RevInfo.ItemId] = root.ItemId;
                    }
                    continue;
                }

                cset = new ChangesetInfo();
                rep.Init(cset, rep.NewObjectId(), srcCset.GUID, srcCset.UtcTimeStamp);
                cset.Owner = srcCset.Owner;
                cset.Comment = srcCset.Comment;
                cset.ChangesetId = rep.NewChangesetNumber();
                cset.BranchId = branches[srcCset.BranchId].Id;
                cset.ParentId = csets[srcCset.ParentId];
                cset.bIsComplete = true;
                csets[srcCset.ChangesetId] = cset.ChangesetId;

                TreeNode tree = CopyTree(Trees[srcCset.ChangesetId], node =>
                {
                    RevisionInfo srcRev = node.RevInfo;
                    RevisionInfo rev;
                    if (revs.TryGetValue(srcRev.Id, out rev) || revsByGuid.TryGetValue(srcRev.GUID, out rev))
                        return revs[srcRev.Id] = rev;

                    rev = new RevisionInfo();
                    rep.Init(rev, rep.NewObjectId(), srcRev.GUID, srcRev.UtcTimeStamp);
                    rev.Owner = srcRev.Owner;
                    rev.Type = srcRev.Type;
                    rev.Size = srcRev.Size;
                    rev.Hash = srcRev.Hash;
                    rev.Changeset = csets[srcRev.Changeset];
                    rev.BranchId = branches[srcRev.BranchId].Id;
                    rev.ItemId = MapItem(rep, srcRev.ItemId, items, itemsByGuid, info);
                    rev.ParentId = srcRev.ParentId >= 0 && revs.ContainsKey(srcRev.ParentId)
                        ? revs[srcRev.ParentId].Id : -1;
                    rep.Revisions[rev.Id] = rev;
                    NewRevisions[srcRev.Id] = rev.Id;
                    info.CreatedRevs++;
                    return revs[srcRev.Id] = rev;
                });

                cset.RootRevId = tree.RevInfo.Id;
                rep.Changesets.Add(cset);
                rep.SetTree(cset.ChangesetId, tree);
                info.CreatedChangesets++;

                List<PendingMergeLink> links;
                if (!MergeLinks.TryGetValue(srcCset.ChangesetId, out links))
                    continue;
                List<PendingMergeLink> mapped = new List<PendingMergeLink>();
                foreach (PendingMergeLink link in links)
                {
                    long baseCset;
                    if (!csets.TryGetValue(link.BaseChangesetId, out baseCset))
                        baseCset = -1;
                    mapped.Add(new PendingMergeLink(baseCset, csets[link.SourceChangesetId], link.MergeType));
                }
                rep.MergeLinks[cset.ChangesetId] = mapped;
                info.CreatedLinkReals += mapped.Count;
            }

            foreach (MarkerInfo srcLabel in Labels)
            {
                if (rep.Labels.Exists(l => l.GUID == srcLabel.GUID))
                    continue;
                MarkerInfo label = new MarkerInfo();
                rep.Init(label, rep.NewObjectId(), srcLabel.GUID, srcLabel.UtcTimeStamp);
                label.Owner = srcLabel.Owner;
                label.Name = srcLabel.Name;
                label.Comment = srcLabel.Comment;
                label.Changeset = csets[srcLabel.Changeset];
                rep.Labels.Add(label);
                info.CreatedLabels++;
            }

            foreach (BranchInfo srcBranch in Branches)
            {
                BranchInfo branch = branches[srcBranch.Id];
                if (srcBranch.ParentBranch >= 0 && branches.ContainsKey(srcBranch.ParentBranch))
                    branch.ParentBranch = branches[srcBranch.ParentBranch].Id;
                // The branch's newest changeset: the package may end before the source's head.
                foreach (ChangesetInfo cset in rep.Changesets)
                {
                    if (cset.BranchId == branch.Id && cset.ChangesetId > branch.Changeset)
                        branch.Changeset = cset.ChangesetId;
                }
            }
            return info;
        }

        // The data of the revisions in a packet, by the package's revision ids.
        public void AddData(RepositoryData rep, DataPacket packet)
        {
            PacketFileReader reader = packet.GetReader();
            while (!reader.Eof())
            {
                PacketFileReader.FileData file = reader.ReadFileData();
                long revId;
                if (!NewRevisions.TryGetValue(file.objId, out revId))
                    continue;

                SortedDictionary<ulong, BaseObjectDataInfo> segments;
                if (!rep.RevisionData.TryGetValue(revId, out segments))
                    rep.RevisionData[revId] = segments = new SortedDictionary<ulong, BaseObjectDataInfo>();
                ObjectDataInfo data = new ObjectDataInfo();
                data.Id = revId;
                data.Data = file.Data;
                data.CompressionType = (EnumCompressionType)file.compression;
                data.bLastSegment = file.bLastSegment;
                segments[file.segment] = data;
            }
        }

        // Every segment of a revision's data, as AddData reads it.
        public static DataPacket GetData(RepositoryData rep, long revId)
        {
            DataPacket packet = new DataPacket();
            DataPacketWriter writer = packet.GetWriter();
            SortedDictionary<ulong, BaseObjectDataInfo> segments;
            if (rep.RevisionData.TryGetValue(revId, out segments))
            {
                foreach (KeyValuePair<ulong, BaseObjectDataInfo> segment in segments)
                    writer.WriteData(revId, (short)segment.Value.CompressionType, segment.Key,
                        segment.Value.bLastSegment, segment.Value.Data ?? new byte[0]);
            }
            writer.EndWrite();
            return packet;
        }

        long MapItem(RepositoryData rep, long srcItemId, Dictionary<long, long> items,
            Dictionary<Guid, ItemInfo> itemsByGuid, ReplicatedDataInfo info)
        {
            long result;
            if (items.TryGetValue(srcItemId, out result))
                return result;

            ItemInfo srcItem = Items.Find(i => i.Id == srcItemId);
            ItemInfo item;
            if (!itemsByGuid.TryGetValue(srcItem.GUID, out item))
            {
                item = new ItemInfo(rep.Info.Id, rep.NewObjectId(), srcItem.Name, srcItem.Type, null);
                rep.Init(item, item.Id, srcItem.GUID, srcItem.UtcTimeStamp);
                item.Owner = srcItem.Owner;
                rep.Items[item.Id] = item;
                info.CreatedItems++;
            }
            return items[srcItemId] = item.Id;
        }

        static TreeNode CopyTree(TreeNode node, Func<TreeNode, RevisionInfo> map)
        {
            TreeNode result = new TreeNode(node.Name, map(node), node.ItemFSProtection);
            if (node.HasChildren)
            {
                foreach (TreeNode child in node.Children)
                    result.AddChildWithoutChecks(CopyTree(child, map));
            }
            return result;
        }

        // Each revision; a directory revision with its children in the first tree holding it.
        void WriteRevisions(PlasticBinaryWriter writer)
        {
            Dictionary<long, TreeNode> nodes = new Dictionary<long, TreeNode>();
            foreach (TreeNode tree in Trees.Values)
                TreePaths.Walk(tree, "/", (path, node) => nodes.TryAdd(node.RevInfo.Id, node));

            writer.WriteUInt32((uint)Revisions.Count);
            foreach (RevisionInfo rev in Revisions)
            {
                mSer.SerializeRevisionInfo(rev, false, SerializeHashInfo.Options.UseBinary, writer);
                if (rev.Type != EnumRevisionType.enDirectory)
                    continue;

                TreeNode dir = nodes[rev.Id];
                writer.WriteUInt32((uint)dir.ChildrenCount);
                if (!dir.HasChildren)
                    continue;
                foreach (TreeNode child in dir.Children)
                {
                    writer.WriteByte((byte)(child.IsDirectory() ? 2 : 0));
                    writer.WriteInt32(child.ItemFSProtection);
                    writer.WriteInt64(child.RevInfo.Id);
                    writer.WriteString(child.Name);
                }
            }
        }

        static void WriteNode(PlasticBinaryWriter writer, TreeNode node)
        {
            writer.WriteInt64(node.RevInfo.Id);
            writer.WriteString(node.Name ?? string.Empty);
            writer.WriteInt32(node.ItemFSProtection);
            writer.WriteUInt32((uint)node.ChildrenCount);
            if (!node.HasChildren)
                return;
            foreach (TreeNode child in node.Children)
                WriteNode(writer, child);
        }

        static TreeNode ReadNode(PlasticBinaryReader reader, Dictionary<long, RevisionInfo> revs)
        {
            RevisionInfo rev = revs[reader.ReadInt64()];
            TreeNode result = new TreeNode(reader.ReadString(), rev, reader.ReadInt32());
            uint count = reader.ReadUInt32();
            for (uint i = 0; i < count; i++)
                result.AddChildWithoutChecks(ReadNode(reader, revs));
            return result;
        }

        const int IndexEntries = 16;
        readonly SerializedObjectManager mSer = new SerializedObjectManager(null, false, false);
    }
}
