/*
 * Serializes a branch explorer snapshot (branches, changesets, merge links and labels) as a
 * version byte followed by those four sections in a fixed order, and Deserialize reads them back
 * in the same order into a new BranchExplorerData. The version chooses how owners are encoded. At
 * version 0 there is no shared owner table: branches and labels carry no owner, and each changeset
 * owner is a position in a list of distinct owner data strings. At versions 1 and 2 a SEID index
 * table, built from the branch, changeset and label owners, is written first, and every owner is
 * then a reference into it. Version 2 also adds a hidden flag to each branch.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class BranchExplorerDataResponseMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to the newest layout, 2; a lower value set before Serialize selects an older
        /// layout. Deserialize overwrites it with the version read from the stream.
        /// </summary>
        internal byte Version = 2;
        internal BranchExplorerData BranchExplorerData;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // At version 0 the helpers get a null index, and that null is what switches them to
            // the legacy owner encoding.
            if (Version == 0)
            {
                SerializeBranches(writer, BranchExplorerData.Branches, null, Version);
                SerializeChangesets(writer, BranchExplorerData.Changesets, null);
                SerializeMergeLinks(writer, BranchExplorerData.MergeLinks);
                SerializeLabels(writer, BranchExplorerData.Labels, null);
                return;
            }
            
            // The owner table must be built and written before any section, because every owner
            // written afterwards is a reference into it, and Deserialize reads the table before
            // the branches.
            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            IndexSeids(
                BranchExplorerData.Branches,
                BranchExplorerData.Changesets,
                BranchExplorerData.Labels,
                seidIndex);

            SerializeSeids.SerializeSeidIndexCache(seidIndex, writer);

            SerializeBranches(writer, BranchExplorerData.Branches, seidIndex, Version);
            SerializeChangesets(writer, BranchExplorerData.Changesets, seidIndex);
            SerializeMergeLinks(writer, BranchExplorerData.MergeLinks);
            SerializeLabels(writer, BranchExplorerData.Labels, seidIndex);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Called with 0 and 2 as the version bounds; the returned value picks the layout read
            // below and is kept in Version.
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            BranchExplorerData = new BranchExplorerData();

            if (Version == 0)
            {
                BranchExplorerData.Branches = DeserializeBranches(reader, null, Version);
                BranchExplorerData.Changesets = DeserializeChangesets(reader, null);
                BranchExplorerData.MergeLinks = DeserializeMergeLinks(reader);
                BranchExplorerData.Labels = DeserializeLabels(reader, null);
                return;
            }

            // The table comes back as an array, so owner references read later in the stream
            // resolve by position in it.
            SEID[] seidIndex = SerializeSeids.DeserializeSeidArray(reader);

            BranchExplorerData.Branches = DeserializeBranches(reader, seidIndex, Version);
            BranchExplorerData.Changesets = DeserializeChangesets(reader, seidIndex);

            BranchExplorerData.MergeLinks = DeserializeMergeLinks(reader);

            BranchExplorerData.Labels = DeserializeLabels(reader, seidIndex);
        }

        /// <summary>
        /// Writes a count, then each branch's fields in a fixed order with no field tags, so
        /// DeserializeBranches must read them in exactly this order. Only the Ticks of TimeStamp
        /// are sent, so its DateTimeKind is not carried.
        /// </summary>
        static void SerializeBranches(
            PlasticBinaryWriter writer,
            List<BranchExplorerData.Branch> branches,
            Dictionary<SEID, short> seidIndex,
            byte version)
        {
            writer.WriteInt32(branches.Count);

            foreach (BranchExplorerData.Branch branch in branches)
            {
                writer.WriteInt64(branch.BrId);
                writer.WriteInt64(branch.GuidHigh);
                writer.WriteInt64(branch.GuidLow);
                writer.WriteString(branch.FullName);
                writer.WriteInt64(branch.TimeStamp.Ticks);
                writer.WriteInt64(branch.ParentBrId);
                writer.WriteInt64(branch.HeadCset);

                // A version-1 stream differs from a version-2 one only by this missing bool on
                // each branch; a reader of either version must agree with the writer about it.
                if (version >= 2)
                     writer.WriteBool(branch.IsHidden);

                // At version 0 branch owners are not sent at all.
                if (seidIndex != null)
                    SerializeSeids.SerializeSeidIndex(branch.Owner, seidIndex, writer);
            }
        }

        /// <summary>
        /// Mirrors SerializeBranches field by field. At version 0 no owner is read, so Owner is
        /// left at its default.
        /// </summary>
        static List<BranchExplorerData.Branch> DeserializeBranches(
            PlasticBinaryReader reader,
            SEID[] seidIndex,
            byte version)
        {
            int branchCount = reader.ReadInt32();
            List<BranchExplorerData.Branch> branches =
                new List<BranchExplorerData.Branch>();
            for (int i = 0; i < branchCount; ++i)
            {
                BranchExplorerData.Branch branch = new BranchExplorerData.Branch();

                branch.BrId = reader.ReadInt64();
                branch.GuidHigh = reader.ReadInt64();
                branch.GuidLow = reader.ReadInt64();
                branch.FullName = reader.ReadString();
                // Rebuilt from ticks alone, so the resulting DateTime has Unspecified kind.
                branch.TimeStamp = new DateTime(reader.ReadInt64());
                branch.ParentBrId = reader.ReadInt64();
                branch.HeadCset = reader.ReadInt64();

                if (version >= 2)
                    branch.IsHidden = reader.ReadBoolean();

                if (seidIndex != null)
                    branch.Owner = SerializeSeids.DeserializeSeidFromIndex(
                        seidIndex, reader);

                branches.Add(branch);
            }

            return branches;
        }

        /// <summary>
        /// At version 0 a list of distinct owner data strings is written before the count, and each
        /// changeset stores its owner as a position in that list. For example, owners with Data
        /// "a", "b", "a" give the list ["a","b"] and indices 0, 1, 0.
        /// </summary>
        static void SerializeChangesets(
            PlasticBinaryWriter writer,
            List<BranchExplorerData.Changeset> changesets,
            Dictionary<SEID, short> seidIndex)
        {
            List<string> seidDatas = null;
            if (seidIndex == null)
            {
                seidDatas = GetSeidDatas(changesets);
                SerializeSeidsData(writer, seidDatas);
            }
        
            writer.WriteInt32(changesets.Count);

            foreach (BranchExplorerData.Changeset changeset in changesets)
            {
                writer.WriteInt64(changeset.CsetId);
                writer.WriteInt64(changeset.ObjectId);
                writer.WriteString(changeset.ReplicationSourceRepServer);
                writer.WriteString(changeset.ReplicationSourceRepName);
                writer.WriteInt64(changeset.GuidHigh);
                writer.WriteInt64(changeset.GuidLow);
                writer.WriteInt64(changeset.TimeStamp.Ticks);
                writer.WriteInt64(changeset.BrId);
                writer.WriteInt64(changeset.ParentCsetId);

                if (seidIndex != null)
                {
                    SerializeSeids.SerializeSeidIndex(
                        changeset.Owner, seidIndex, writer);
                    // Skips the legacy index write, which applies only when there is no shared
                    // table.
                    continue;
                }

                // A null owner writes -1. GetSeidDatas leaves out owners whose Data is null or
                // empty, so IndexOf returns -1 for them as well, and they are read back as null
                // owners.
                writer.WriteInt32(changeset.Owner == null ?
                    -1 : seidDatas.IndexOf(changeset.Owner.Data));
            }
        }

        /// <summary>
        /// When there is no shared table, the legacy list of owner strings comes before the count,
        /// matching the write order in SerializeChangesets.
        /// </summary>
        static List<BranchExplorerData.Changeset> DeserializeChangesets(
            PlasticBinaryReader reader,
            SEID[] seidIndex)
        {
            List<string> seidDatas = null;
            if (seidIndex == null)
            {
                seidDatas = DeserializeSeidsData(reader);
            }
        
            int changesetCount = reader.ReadInt32();
            List<BranchExplorerData.Changeset> changesets =
                new List<BranchExplorerData.Changeset>();
            for (int i = 0; i < changesetCount; ++i)
            {
                BranchExplorerData.Changeset changeset =
                    new BranchExplorerData.Changeset();

                changeset.CsetId = reader.ReadInt64();
                changeset.ObjectId = reader.ReadInt64();
                changeset.ReplicationSourceRepServer = reader.ReadString();
                changeset.ReplicationSourceRepName = reader.ReadString();
                changeset.GuidHigh = reader.ReadInt64();
                changeset.GuidLow = reader.ReadInt64();
                changeset.TimeStamp = new DateTime(reader.ReadInt64());
                changeset.BrId = reader.ReadInt64();
                changeset.ParentCsetId = reader.ReadInt64();

                changeset.Owner = ReadChangesetOwner(
                    seidIndex, seidDatas, reader);

                changesets.Add(changeset);
            }

            return changesets;
        }

        /// <summary>
        /// Resolves a changeset owner either through the shared table or, at version 0, from the
        /// legacy string list. An index of -1 yields null; any other index builds a new SEID from
        /// that list entry with false as its second argument.
        /// </summary>
        static SEID ReadChangesetOwner(
            SEID[] seidIndex,
            List<string> seidDatas,
            PlasticBinaryReader reader)
        {
            if (seidIndex != null)
                return SerializeSeids.DeserializeSeidFromIndex(
                    seidIndex, reader);

            int seidIdx = reader.ReadInt32();
            return seidIdx == -1 ? null : new SEID(seidDatas[seidIdx], false);
        }

        /// <summary>
        /// Merge links have the same layout in every version and carry no owner.
        /// </summary>
        static void SerializeMergeLinks(
            PlasticBinaryWriter writer,
            List<BranchExplorerData.MergeLink> mergeLinks)
        {
            writer.WriteInt32(mergeLinks.Count);

            foreach (BranchExplorerData.MergeLink mergeLink in mergeLinks)
            {
                writer.WriteInt64(mergeLink.GuidHigh);
                writer.WriteInt64(mergeLink.GuidLow);
                writer.WriteInt64(mergeLink.SourceGuidHigh);
                writer.WriteInt64(mergeLink.SourceGuidLow);
                writer.WriteInt64(mergeLink.DestinationGuidHigh);
                writer.WriteInt64(mergeLink.DestinationGuidLow);
                writer.WriteString(mergeLink.Name);
            }
        }

        static List<BranchExplorerData.MergeLink> DeserializeMergeLinks(
            PlasticBinaryReader reader)
        {
            int mergeLinkCount = reader.ReadInt32();
            List<BranchExplorerData.MergeLink> mergeLinks =
                new List<BranchExplorerData.MergeLink>();
            for (int i = 0; i < mergeLinkCount; ++i)
            {
                BranchExplorerData.MergeLink mergeLink =
                    new BranchExplorerData.MergeLink();

                mergeLink.GuidHigh = reader.ReadInt64();
                mergeLink.GuidLow = reader.ReadInt64();
                mergeLink.SourceGuidHigh = reader.ReadInt64();
                mergeLink.SourceGuidLow = reader.ReadInt64();
                mergeLink.DestinationGuidHigh = reader.ReadInt64();
                mergeLink.DestinationGuidLow = reader.ReadInt64();
                mergeLink.Name = reader.ReadString();

                mergeLinks.Add(mergeLink);
            }

            return mergeLinks;
        }

        /// <summary>
        /// Same layout at all versions apart from the owner reference, which is written only when a
        /// shared table exists (version 1 and above).
        /// </summary>
        static void SerializeLabels(
            PlasticBinaryWriter writer,
            List<BranchExplorerData.Label> labels,
            Dictionary<SEID, short> seidIndex)
        {
            writer.WriteInt32(labels.Count);

            foreach (BranchExplorerData.Label label in labels)
            {
                writer.WriteInt64(label.LabelId);
                writer.WriteString(label.Name);
                writer.WriteInt64(label.BrId);
                writer.WriteInt64(label.GuidHigh);
                writer.WriteInt64(label.GuidLow);
                writer.WriteInt64(label.CsetId);

                if (seidIndex != null)
                    SerializeSeids.SerializeSeidIndex(label.Owner, seidIndex, writer);
            }
        }

        static List<BranchExplorerData.Label> DeserializeLabels(
            PlasticBinaryReader reader,
            SEID[] seidIndex)
        {
            int labelCount = reader.ReadInt32();
            List<BranchExplorerData.Label> labels =
                new List<BranchExplorerData.Label>();
            for (int i = 0; i < labelCount; ++i)
            {
                BranchExplorerData.Label label =
                    new BranchExplorerData.Label();

                label.LabelId = reader.ReadInt64();
                label.Name = reader.ReadString();
                label.BrId = reader.ReadInt64();
                label.GuidHigh = reader.ReadInt64();
                label.GuidLow = reader.ReadInt64();
                label.CsetId = reader.ReadInt64();

                if (seidIndex != null)    
                    label.Owner = SerializeSeids.DeserializeSeidFromIndex(seidIndex, reader);

                labels.Add(label);
            }

            return labels;
        }

        /// <summary>
        /// Count-prefixed string list; DeserializeSeidsData reads it back in the same order, so
        /// positions match on both sides.
        /// </summary>
        static void SerializeSeidsData(
            PlasticBinaryWriter writer,
            List<string> seidDatas)
        {
            writer.WriteInt32(seidDatas.Count);

            foreach (string seidData in seidDatas)
            {
                writer.WriteString(seidData);
            }
        }

        static List<string> DeserializeSeidsData(
            PlasticBinaryReader reader)
        {
            int seidDataCount = reader.ReadInt32();
            List<string> seidDatas = new List<string>();
            for (int i = 0; i < seidDataCount; ++i)
            {
                seidDatas.Add(reader.ReadString());
            }

            return seidDatas;
        }

        /// <summary>
        /// Feeds the owners of all three collections into one shared dictionary, so a single table
        /// covers every owner reference written later.
        /// </summary>
        static void IndexSeids(
            List<BranchExplorerData.Branch> branches,
            List<BranchExplorerData.Changeset> changesets,
            List<BranchExplorerData.Label> labels,
            Dictionary<SEID, short> seidIndex)
        {
            foreach (BranchExplorerData.Branch branch in branches)
            {
                SerializeSeids.IndexSeid(
                    branch.Owner, seidIndex);
            }

            foreach (BranchExplorerData.Changeset changeset in changesets)
            {
                SerializeSeids.IndexSeid(
                    changeset.Owner, seidIndex);
            }

            foreach (BranchExplorerData.Label label in labels)
            {
                SerializeSeids.IndexSeid(
                    label.Owner, seidIndex);
            }
        }

        /// <summary>
        /// The dictionary serves only to drop duplicates. The resulting list is sent as it is, so
        /// the writer and the reader agree on each string's position whatever order Keys returns.
        /// </summary>
        static List<string> GetSeidDatas(List<BranchExplorerData.Changeset> changesets)
        {
            Dictionary<string, object> auxDict = new Dictionary<string, object>();
            foreach (BranchExplorerData.Changeset changeset in changesets)
            {
                if (changeset.Owner == null)
                    continue;

                if (string.IsNullOrEmpty(changeset.Owner.Data))
                    continue;

                if (!auxDict.ContainsKey(changeset.Owner.Data))
                    auxDict.Add(changeset.Owner.Data, null);
            }

            return new List<string>(auxDict.Keys);
        }
    }
}
