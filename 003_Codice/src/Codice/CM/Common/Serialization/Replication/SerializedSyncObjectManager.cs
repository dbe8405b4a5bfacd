/*
 * Shared write and read helpers for replication sync objects, used by the message classes in this
 * namespace. Null values are encoded in the stream itself: a list as count -1, a branch object as
 * the fixed GUID_FOR_NULL_OBJECT in its GUID slot, and a branches filter as Int64 -5. Each
 * instance keeps a cache from owner SEID to a short index: writing a SyncBranchInfo stores only
 * the index, and WriteSeids emits the cache as a table. On the reading side, ReadSeids returns
 * that table for ResolveSyncBranchInfoSeid. One instance must therefore be used for a whole
 * message, and the table must be written after every branch.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Replication;

namespace Codice.CM.Common.Serialization.Replication
{
    public class SerializedSyncObjectManager
    {
        internal const int COUNT_FOR_NULL_LIST = -1;

        /// <summary>
        /// Written in place of an object's GUID to mark a null object; readers check the first GUID
        /// against it before reading further fields.
        /// </summary>
        internal static readonly Guid GUID_FOR_NULL_OBJECT =
            new Guid("{6373AB5D-41FA-4042-8019-61C1ECED8FE6}");

        /// <summary>
        /// Filled by SerializedSyncBranchInfo and emitted by WriteSeids. It is never cleared, so
        /// indexes stay stable for the instance's lifetime.
        /// </summary>
        Dictionary<SEID, short> mSeidCache = new Dictionary<SEID, short>();

        public SerializedSyncObjectManager() {}

        public void SerializeBranchesFilter(BranchesFilter filter, PlasticBinaryWriter writer)
        {
            if (filter == null)
            {
                writer.WriteInt64(-5L);
                return;
            }

            // -7 marks a present filter, but the reader only tests for -5, so any other value is
            // read as a present filter.
            writer.WriteInt64(-7L);
            SerializedGuids(filter.ExcludedBranches, writer);
            SerializedGuids(filter.IncludedBranches, writer);
        }

        public BranchesFilter DeserializeBranchesFilter(PlasticBinaryReader reader)
        {
            if (reader.ReadInt64() == -5L)
                return null;

            BranchesFilter result = new BranchesFilter();
            result.ExcludedBranches = DeserializeGuids(reader);
            result.IncludedBranches = DeserializeGuids(reader);
            return result;
        }

        internal void SerializedSyncBranchInfo(
            SyncBranchInfo syncBrInfo, PlasticBinaryWriter writer)
        {
            if (syncBrInfo == null)
            {
                SerializedObjectManager.SerializeGUID(GUID_FOR_NULL_OBJECT, writer);
                return;
            }

            SerializedObjectManager.SerializeGUID(syncBrInfo.GUID, writer);
            writer.WriteString(syncBrInfo.Name);
            // A null comment is written as an empty string, so it reads back as empty rather than
            // null.
            writer.WriteString(syncBrInfo.Comment == null ? "" : syncBrInfo.Comment);
            // Only the owner's cache index goes in the record; the SEID itself is written later by
            // WriteSeids.
            writer.WriteInt16(SerializeSeids.GetOrAddSeidIndexFromCache(
                syncBrInfo.Owner, mSeidCache));

            // Ticks are never negative, so the UInt64 cast keeps the same bits that
            // DeserializeSyncBranchInfo reads as Int64.
            writer.WriteUInt64((UInt64)syncBrInfo.UtcTimeStamp.Ticks);
        }

        internal void SerializedNewSyncBranchInfo(
            NewSyncBranchInfo newSyncBrInfo, PlasticBinaryWriter writer)
        {
            // A missing wrapper or Branch writes just the null marker with no changeset list,
            // matching the reader, which stops after the marker.
            if (newSyncBrInfo == null || newSyncBrInfo.Branch == null)
            {
                SerializedSyncBranchInfo(null, writer);
                return;
            }

            SerializedSyncBranchInfo(newSyncBrInfo.Branch, writer);

            this.SerializedGuids(newSyncBrInfo.Changesets, writer);
        }

        internal void SerializedPendingBranch(PendingBranch br, PlasticBinaryWriter writer)
        {
            if (br == null || br.Branch == null)
            {
                SerializedSyncBranchInfo(null, writer);
                return;
            }

            SerializedSyncBranchInfo(br.Branch, writer);

            this.SerializedGuids(br.IncommingChangesets, writer);

            this.SerializedGuids(br.OutgoingChangesets, writer);
        }

        internal void SerializedGuids(
            IList<Guid> guids, PlasticBinaryWriter writer)
        {
            if (guids == null)
            {
                writer.WriteInt32(COUNT_FOR_NULL_LIST);
                return;
            }

            writer.WriteInt32(guids.Count);

            foreach (Guid guid in guids)
            {
                SerializedObjectManager.SerializeGUID(guid, writer);
            }
        }

        internal void SerializedBranchCandidate(
            BranchCandidates brCandidates, PlasticBinaryWriter writer)
        {
            if (brCandidates == null)
            {
                SerializedObjectManager.SerializeGUID(GUID_FOR_NULL_OBJECT, writer);
                return;
            }

            SerializedObjectManager.SerializeGUID(brCandidates.Branch, writer);
            this.SerializedGuids(brCandidates.Changesets, writer);
        }

        internal void SerializedBranchHead(
            BranchHead brHead, PlasticBinaryWriter writer)
        {
            if (brHead == null)
            {
                SerializedObjectManager.SerializeGUID(GUID_FOR_NULL_OBJECT, writer);
                return;
            }

            SerializedObjectManager.SerializeGUID(brHead.Branch, writer);
            SerializedObjectManager.SerializeGUID(brHead.Changeset, writer);
        }

        internal SyncBranchInfo DeserializeSyncBranchInfo(PlasticBinaryReader reader)
        {
            SyncBranchInfo result = new SyncBranchInfo();

            result.GUID = SerializedObjectManager.DeserializeGUID(reader);
            if (result.GUID == GUID_FOR_NULL_OBJECT)
                return null;

            result.Name = reader.ReadString();
            result.Comment = reader.ReadString();
            // Builds the owner from the index text; it is only meaningful after
            // ResolveSyncBranchInfoSeid is called with the table from ReadSeids.
            result.Owner = new SEID(reader.ReadInt16().ToString(), false);

            // The DateTime(long) constructor gives Kind Unspecified, even though the value was
            // written from UtcTimeStamp.
            result.UtcTimeStamp = new DateTime(reader.ReadInt64());

            return result;
        }

        internal NewSyncBranchInfo DeserializeNewSyncBranchInfo(PlasticBinaryReader reader)
        {
            NewSyncBranchInfo result = new NewSyncBranchInfo();

            result.Branch = this.DeserializeSyncBranchInfo(reader);
            if (result.Branch == null)
                return null;

            result.Changesets = this.DeserializeGuids(reader);

            return result;
        }

        internal PendingBranch DeserializePendingBranch(PlasticBinaryReader reader)
        {
            PendingBranch result = new PendingBranch();

            result.Branch = this.DeserializeSyncBranchInfo(reader);
            if (result.Branch == null)
                return null;

            result.IncommingChangesets = this.DeserializeGuids(reader);
            result.OutgoingChangesets = this.DeserializeGuids(reader);

            return result;
        }

        internal List<Guid> DeserializeGuids(PlasticBinaryReader reader)
        {
            int guidsCount = reader.ReadInt32();
            if (guidsCount == COUNT_FOR_NULL_LIST)
            {
                return null;
            }

            // Only -1 means null; any other negative count is rejected as corrupt.
            if (guidsCount < 0)
                throw new System.IO.InvalidDataException(
                    "Invalid guids count: " + guidsCount);

            List<Guid> result = new List<Guid>();
            for (int i = 0; i < guidsCount; i++)
            {
                result.Add(SerializedObjectManager.DeserializeGUID(reader));
            }

            return result;
        }

        internal BranchCandidates DeserializeBranchCandidates(PlasticBinaryReader reader)
        {
            BranchCandidates result = new BranchCandidates();

            result.Branch = SerializedObjectManager.DeserializeGUID(reader);
            // Same marker test as for branch heads; when it matches, no changeset list follows in
            // the stream.
            if (result.Branch == GUID_FOR_NULL_OBJECT)
                return null;

            result.Changesets = DeserializeGuids(reader);
            return result;
        }

        internal BranchHead DeserializeBranchHead(PlasticBinaryReader reader)
        {
            BranchHead result = new BranchHead();

            result.Branch = SerializedObjectManager.DeserializeGUID(reader);
            // The marker is checked in the Branch slot, so the changeset GUID is only read for a
            // real head.
            if (result.Branch == GUID_FOR_NULL_OBJECT)
                return null;

            result.Changeset = SerializedObjectManager.DeserializeGUID(reader);
            return result;
        }

        internal void WriteSeids(PlasticBinaryWriter writer)
        {
            SerializeSeids.SerializeSeidIndexCache(mSeidCache, writer);
        }

        internal SEID[] ReadSeids(PlasticBinaryReader reader)
        {
            return SerializeSeids.DeserializeSeidArray(reader);
        }

        internal void ResolveSyncBranchInfoSeid(SyncBranchInfo brInfo, SEID[] seids)
        {
            // Owner is replaced with the result of ResolveSeidField, given the owner read from the
            // record and the table.
            brInfo.Owner = SerializeSeids.ResolveSeidField(brInfo.Owner, seids);
        }
    }
}
