/*
 * Writes repository metadata objects to PlasticBinaryWriter and reads them back from
 * PlasticBinaryReader, each Serialize method paired with a Deserialize method that must read the
 * same fields in the same order. The single-object methods share a header written by
 * SerializeRepObjectInfoFields and read by DeserializeRepObjectInfoFields; a null object is
 * encoded as the NullId marker alone and read back as null. The array methods write an Int32
 * count, then every element through one SerializedObjectManager that holds a SEID dictionary, and
 * then a SEID table. Because the table comes after the elements, readers first deserialize every
 * element and only then resolve owners against the table. Repository info can carry its owner
 * either as a full SEID or as an index into a table the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Replication;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class ObjectSerialization
    {
        /// <summary>
        /// Marker written in place of the Id to encode a null object. Each Deserialize method here
        /// compares the first Int64 it reads with this value and returns null on a match, so an
        /// object whose real Id equals it would also be read back as null.
        /// </summary>
        const long NullId = -5;

        /// <summary>
        /// Stream layout is the server name string followed by the owner as a full SEID, and
        /// DeserializeRepositoryServerInfo reads these two fields in the same order.
        /// </summary>
        internal static void SerializeRepositoryServerInfo(
            RepositoryServerInfo repServerInfo, PlasticBinaryWriter writer)
        {
            writer.WriteString(repServerInfo.ServerName);
            SerializedSecurityObjectManager.SerializeSEID(repServerInfo.Owner, writer);
        }

        internal static RepositoryServerInfo
            DeserializeRepositoryServerInfo(PlasticBinaryReader reader)
        {
            RepositoryServerInfo repServerInfo = new RepositoryServerInfo();
            repServerInfo.ServerName = reader.ReadString();
            repServerInfo.Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);

            return repServerInfo;
        }

        /// <summary>
        /// Writes the owner as a full SEID ahead of the other fields. The type flag itself is not
        /// written to the stream, so the reader must be called with the same flag value; otherwise
        /// it reads one byte too many or too few.
        /// </summary>
        internal static void SerializeRepositoryInfo(
            RepositoryInfo repInfo, bool bSerializeRepositoryType, PlasticBinaryWriter writer)
        {
            SerializedSecurityObjectManager.SerializeSEID(repInfo.Owner, writer);

            SerializeRepositoryInfoWithoutOwner(repInfo, bSerializeRepositoryType, writer);
        }


        /// <summary>
        /// Writes the owner as an index through SerializeSeids.SerializeSeidIndex and a dictionary
        /// owned by the caller, instead of as a full SEID. No table is written here; the reading
        /// side receives it as ownersIndex in DeserializeRepositoryInfoWithSeidIndex.
        /// </summary>
        internal static void SerializeRepositoryInfoWithSeidIndex(
            RepositoryInfo repInfo,
            Dictionary<SEID,short> seidIndex,
            PlasticBinaryWriter writer)
        {
            SerializeSeids.SerializeSeidIndex(repInfo.Owner, seidIndex, writer);

            // Fixed to true so that this path pairs with DeserializeRepositoryInfoWithSeidIndex,
            // which also always reads the type byte.
            bool bSerializeRepositoryType = true;

            SerializeRepositoryInfoWithoutOwner(repInfo, bSerializeRepositoryType, writer);
        }

        /// <summary>
        /// Mirror of SerializeRepositoryInfo: reads the full owner SEID first, then the fields
        /// shared with the indexed variant.
        /// </summary>
        internal static RepositoryInfo DeserializeRepositoryInfo(
            bool bDeserializeRepositoryType, PlasticBinaryReader reader)
        {
            SEID owner = SerializedSecurityObjectManager.DeserializeSEID(reader);

            return DeserializeRepositoryInfoWithoutOwner(
                owner, bDeserializeRepositoryType, reader);
        }

        /// <summary>
        /// The owner is looked up in ownersIndex, which must already have been read and must
        /// correspond to the dictionary used when the data was written.
        /// </summary>
        internal static RepositoryInfo DeserializeRepositoryInfoWithSeidIndex(
            SEID[] ownersIndex,
            PlasticBinaryReader reader)
        {
            SEID owner = SerializeSeids.DeserializeSeidFromIndex(ownersIndex, reader);

            bool bDeserializeRepositoryType = true;

            return DeserializeRepositoryInfoWithoutOwner(
                owner, bDeserializeRepositoryType, reader);
        }

        /// <summary>
        /// Layout is an Int32 count, each link through the shared manager, then the SEID table from
        /// seidIndex. Null and empty input both produce a lone zero count with no table, which
        /// DeserializeLinkInfoArray matches by returning before it reads any table.
        /// </summary>
        internal static void SerializeLinkInfoArray(
            LinkInfo[] lnkInfos, PlasticBinaryWriter writer)
        {
            // The same dictionary is handed to the manager and later written by
            // SerializeSeidIndexCache. The table is written only after every element has passed
            // through the manager.
            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidIndex, true, true);

            if (lnkInfos == null || lnkInfos.Length == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(lnkInfos.Length);

            for(int i=0; i<lnkInfos.Length; i++)
            {
                manager.SerializeLinkInfo(lnkInfos[i], writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidIndex, writer);            
        }

        /// <summary>
        /// Reads in the writer's order (count, elements, then the SEID table that follows them), so
        /// owners can be resolved only after the element loop has finished.
        /// </summary>
        internal static LinkInfo[] DeserializeLinkInfoArray(PlasticBinaryReader reader)
        {
            int numberOfLinksInfos = ReadCount(reader);

            if (numberOfLinksInfos == 0)
                return new LinkInfo[0];

            List<LinkInfo> lnkInfos = new List<LinkInfo>();

            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidIndex, true, true);

            for (int i = 0; i < numberOfLinksInfos; i++)
            {
                // The as cast turns a null or non-LinkInfo result into a null entry. The entry is
                // kept so that positions still match the writer, and it is skipped when owners are
                // resolved.
                lnkInfos.Add(manager.DeserializeLinkInfo(reader) as LinkInfo);
            }

            SEID[] ownersIndex = SerializeSeids.DeserializeSeidArray(reader);

            // Second pass: the Owner of each non-null link is replaced by what ResolveSeidField
            // derives from it and the table just read.
            for (int i = 0; i < numberOfLinksInfos; i++)
            {
                if (lnkInfos[i] == null) continue; 

                lnkInfos[i].Owner = SerializeSeids.ResolveSeidField(lnkInfos[i].Owner, ownersIndex);
            }

            return lnkInfos.ToArray();
        }

        /// <summary>
        /// For a non-empty array the layout is an Int32 count, a bool GUID flag, then for each
        /// element the manager's branch data, optionally followed by its GUID, and finally the SEID
        /// table. With two branches and bSerializeGuid true, the stream is: 2, true, branch0,
        /// guid0, branch1, guid1, table.
        /// </summary>
        internal static void SerializeBranchInfoArray(
            BranchInfo[] branchInfos, PlasticBinaryWriter writer, bool bSerializeGuid)
        {
            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidIndex, true, true);

            // Null and empty arrays emit only the zero count, with no flag and no table, matching
            // the early return in DeserializeBranchInfoArray.
            if (branchInfos == null)
            {
                writer.WriteInt32(0);
                return;
            }

            int numberOfBranchInfos = branchInfos.Length;

            if (numberOfBranchInfos == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(numberOfBranchInfos);

            // Write the flag for serializing the guid
            writer.WriteBool(bSerializeGuid);

            for (int i = 0; i < numberOfBranchInfos; i++)
            {
                manager.SerializeBranchInfo(branchInfos[i], writer);

                if (!bSerializeGuid) continue;

                // A null entry gets no GUID. The reader checks for null the same way before
                // reading a GUID, which keeps both sides aligned.
                if (branchInfos[i] == null) continue;

                SerializedObjectManager.SerializeGUID(branchInfos[i].GUID, writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidIndex, writer);
        }

        /// <summary>
        /// Deserializes a branch information array.
        /// </summary>
        internal static BranchInfo[] DeserializeBranchInfoArray(PlasticBinaryReader reader)
        {
            // The GUID flag is read only when the count is nonzero, because the writer emits it
            // only in that case.
            int numberOfBranchInfos = ReadCount(reader);

            if (numberOfBranchInfos == 0)
                return new BranchInfo[0];

            bool bDeserializeGuid = reader.ReadBoolean();

            List<BranchInfo> branchInfos = new List<BranchInfo>();

            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidIndex, true, true);

            for (int i = 0; i < numberOfBranchInfos; i++)
            {
                // The entry is added even when null, so list indexes follow the writer's element
                // order.
                BranchInfo readBranchInfo = manager.DeserializeBranchInfo(reader) as BranchInfo;
                branchInfos.Add(readBranchInfo);

                if (!bDeserializeGuid) continue;
                if (readBranchInfo == null) continue;

                // Each GUID is read right after its own branch and before the next element,
                // because the writer interleaves them.
                readBranchInfo.GUID = SerializedObjectManager.DeserializeGUID(reader);
            }

            // The table sits after all elements and any GUIDs, so it can only be read once the
            // loop above has consumed them.
            SEID[] ownersIndex = SerializeSeids.DeserializeSeidArray(reader);

            foreach (BranchInfo branchInfo in branchInfos)
            {
                if (branchInfo == null) continue;

                branchInfo.Owner = SerializeSeids.ResolveSeidField(
                    branchInfo.Owner, ownersIndex);
            }

            return branchInfos.ToArray();
        }

        /// <summary>
        /// Uses the same count, elements and table layout as links. Each element goes through
        /// SerializeAttributeRealizationInfo, which writes both the realization and its source
        /// object with the shared manager.
        /// </summary>
        internal static void SerializeAttributeRealizationInfoArray(
            AttributeRealizationInfo[] attInfos, PlasticBinaryWriter writer)
        {
            if (attInfos == null || attInfos.Length == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(attInfos.Length);

            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidIndex, true, true);

            foreach (AttributeRealizationInfo attReInfo in attInfos)
            {
                SerializeAttributeRealizationInfo(manager, attReInfo, writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidIndex, writer);
        }

        /// <summary>
        /// After all entries are read, both the Owner and the SourceObject.Owner of each non-null
        /// entry are resolved against the trailing table.
        /// </summary>
        internal static AttributeRealizationInfo[] DeserializeAttributeRealizationInfoArray(
            PlasticBinaryReader reader)
        {
            int attCount = ReadCount(reader);

            if (attCount == 0)
                return new AttributeRealizationInfo[0];

            List<AttributeRealizationInfo> attInfos = new List<AttributeRealizationInfo>();

            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidIndex, true, true);

            for (int attc = 0; attc < attCount; attc++)
            {
                attInfos.Add(DeserializeAttributeRealizationInfo(manager, reader));
            }

            SEID[] ownersIndex = SerializeSeids.DeserializeSeidArray(reader);

            foreach (AttributeRealizationInfo attReInfo in attInfos)
            {
                if (attReInfo == null) continue;

                attReInfo.Owner = SerializeSeids.ResolveSeidField(
                    attReInfo.Owner, ownersIndex);

                // DeserializeAttributeRealizationInfo always assigns SourceObject before returning
                // a non-null entry, so it can be dereferenced here without a check.
                attReInfo.SourceObject.Owner = SerializeSeids.ResolveSeidField(
                    attReInfo.SourceObject.Owner, ownersIndex);
            }

            return attInfos.ToArray();
        }

        /// <summary>
        /// Writes no SEID table. Each element writes its own Id, or NullId when it is null. The
        /// array itself must be non-null because its Length is read directly.
        /// </summary>
        internal static void SerializeReplicationSourceInfoArray(
            ReplicationSourceInfo[] repSrcInfos,
            PlasticBinaryWriter writer)
        {
            writer.WriteInt32(repSrcInfos.Length);

            for (int i = 0; i < repSrcInfos.Length; i++)
            {
                SerializeReplicationSourceInfo(repSrcInfos[i], writer);
            }
        }

        /// <summary>
        /// A zero count yields an empty array, and elements written as NullId come back as null
        /// entries.
        /// </summary>
        internal static ReplicationSourceInfo[] DeserializeReplicationSourceInfoArray(
            PlasticBinaryReader reader)
        {
            int numberOfReplicationSourceInfos = ReadCount(reader);
            List<ReplicationSourceInfo> replicationSourceInfos =
                new List<ReplicationSourceInfo>();

            for (int i = 0; i < numberOfReplicationSourceInfos; i++)
            {
                replicationSourceInfos.Add(DeserializeReplicationSourceInfo(reader));
            }
            return replicationSourceInfos.ToArray();
        }

        /// <summary>
        /// Always writes the count, the elements and the table, even for an empty array. Unlike
        /// links and branches, neither side takes a zero-count shortcut, so the reader always reads
        /// a table after the loop. csetInfos must be non-null.
        /// </summary>
        internal static void SerializeChangesetInfoArray(
            ChangesetInfo[] csetInfos, PlasticBinaryWriter writer)
        {
            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(seidIndex, true, true);

            writer.WriteInt32(csetInfos.Length);

            for(int i=0; i<csetInfos.Length; i++)
            {
                manager.SerializeChangesetInfo(
                    csetInfos[i], writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidIndex, writer);            
        }

        /// <summary>
        /// Mirrors SerializeChangesetInfoArray: the owners table is read after the loop even when
        /// the count is zero, because the writer always emits it.
        /// </summary>
        internal static ChangesetInfo[] DeserializeChangesetInfoArray(
            PlasticBinaryReader reader)
        {
            int numberOfChangesetInfos = ReadCount(reader);

            List<ChangesetInfo> csetInfos = new List<ChangesetInfo>();

            SerializedObjectManager manager = new SerializedObjectManager(null, true, true);

            for (int i = 0; i < numberOfChangesetInfos; i++)
            {
                csetInfos.Add(manager.DeserializeChangesetInfo(reader) as ChangesetInfo);
            }

            SEID[] ownersIndex = SerializeSeids.DeserializeSeidArray(reader);

            for (int i = 0; i < numberOfChangesetInfos; i++)
            {
                if (csetInfos[i] == null) continue;

                csetInfos[i].Owner = SerializeSeids.ResolveSeidField(csetInfos[i].Owner, ownersIndex);
            }

            return csetInfos.ToArray();
        }

        /// <summary>
        /// After the common header, writes the branch, changeset, hash (its format chosen by
        /// hashInfoSerializationOptions), item, parent, size, and the type as Int16.
        /// DeserializeSingleRevisionInfo must be given the same options to read the hash correctly.
        /// </summary>
        internal static void SerializeSingleRevisionInfo(
            RevisionInfo revInfo,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(revInfo, writer);

            // For a null revision the header call has already written NullId alone, and nothing
            // may follow it or the reader would misalign.
            if (revInfo == null) return;

            writer.WriteInt64(revInfo.BranchId);
            writer.WriteInt64(revInfo.Changeset);
            SerializeHashInfo.Serialize(revInfo.Hash, hashInfoSerializationOptions, writer);
            writer.WriteInt64(revInfo.ItemId);
            writer.WriteInt64(revInfo.ParentId);
            writer.WriteInt64(revInfo.Size);
            writer.WriteInt16((short)revInfo.Type);
        }

        /// <summary>
        /// Returns null when the header Id equals NullId. Otherwise it reads the remaining fields
        /// in the writer's order and casts the Int16 back to EnumRevisionType.
        /// </summary>
        internal static RevisionInfo DeserializeSingleRevisionInfo(
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            RevisionInfo revInfo = new RevisionInfo();
            DeserializeRepObjectInfoFields(revInfo, reader);

            if (revInfo.Id == NullId)
                return null;

            revInfo.BranchId = reader.ReadInt64();
            revInfo.Changeset = reader.ReadInt64();
            revInfo.Hash = SerializeHashInfo.Deserialize(hashInfoSerializationOptions, reader);
            revInfo.ItemId = reader.ReadInt64();
            revInfo.ParentId = reader.ReadInt64();
            revInfo.Size = reader.ReadInt64();
            revInfo.Type = (EnumRevisionType)reader.ReadInt16();

            return revInfo;
        }

        /// <summary>
        /// Common header for the single-object methods: Id, RepId, Comment, GUID, timestamp ticks
        /// and the owner as a full SEID. For null only NullId is written, and each caller returns
        /// immediately afterwards.
        /// </summary>
        internal static void SerializeRepObjectInfoFields(
            RepObjectInfo repObjInfo, PlasticBinaryWriter writer)
        {
            if (repObjInfo == null)
            {
                writer.WriteInt64(NullId);
                return;
            }

            writer.WriteInt64(repObjInfo.Id);
            SerializedObjectManager.SerializeRepId(repObjInfo.RepId, writer);
            // A null comment is written as an empty string, so after a round trip it comes back as
            // empty rather than null.
            writer.WriteString((repObjInfo.Comment == null) ? string.Empty : repObjInfo.Comment);
            SerializedObjectManager.SerializeGUID(repObjInfo.GUID, writer);
            // Stored as raw ticks. The reader rebuilds the value with the DateTime(long)
            // constructor, which yields Kind Unspecified.
            writer.WriteInt64(repObjInfo.UtcTimeStamp.Ticks);
            SerializedSecurityObjectManager.SerializeSEID(repObjInfo.Owner, writer);
        }

        /// <summary>
        /// Fills a caller-created object. On NullId it sets only Id and returns, leaving the other
        /// fields at their defaults, and each caller then checks Id to decide whether to return
        /// null.
        /// </summary>
        internal static void DeserializeRepObjectInfoFields(
            RepObjectInfo repObjInfo, PlasticBinaryReader reader)
        {
            repObjInfo.Id = reader.ReadInt64();

            if (repObjInfo.Id == NullId)
                return;

            repObjInfo.RepId = SerializedObjectManager.DeserializeRepId(reader);
            repObjInfo.Comment = reader.ReadString();
            repObjInfo.GUID = SerializedObjectManager.DeserializeGUID(reader);
            repObjInfo.UtcTimeStamp = new DateTime(reader.ReadInt64());
            repObjInfo.Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }

        /// <summary>
        /// After the header, writes BranchId, RootRevId, ChangesetId, ParentId and the completion
        /// flag; DeserializeSingleChangesetInfo reads them in the same order.
        /// </summary>
        internal static void SerializeSingleChangesetInfo(
            ChangesetInfo csetInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(csetInfo, writer);

            if (csetInfo == null)
                return;

            writer.WriteInt64(csetInfo.BranchId);
            writer.WriteInt64(csetInfo.RootRevId);
            writer.WriteInt64(csetInfo.ChangesetId);
            writer.WriteInt64(csetInfo.ParentId);
            writer.WriteBool(csetInfo.bIsComplete);
        }

        internal static ChangesetInfo DeserializeSingleChangesetInfo(
            PlasticBinaryReader reader)
        {
            ChangesetInfo csetInfo = new ChangesetInfo();
            DeserializeRepObjectInfoFields(csetInfo, reader);
            if (csetInfo.Id == NullId)
                return null;

            csetInfo.BranchId = reader.ReadInt64();
            csetInfo.RootRevId = reader.ReadInt64();
            csetInfo.ChangesetId = reader.ReadInt64();
            csetInfo.ParentId = reader.ReadInt64();
            csetInfo.bIsComplete = reader.ReadBoolean();
            
            return csetInfo; 
        }

        /// <summary>
        /// After the header, writes the name, the parent branch and the changeset. The name goes to
        /// WriteString without the null-to-empty mapping used for item names.
        /// </summary>
        internal static void SerializeSingleBranchInfo(
            BranchInfo branchInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(branchInfo, writer);

            if (branchInfo == null)
                return;

            writer.WriteString(branchInfo.Name);
            writer.WriteInt64(branchInfo.ParentBranch);
            writer.WriteInt64(branchInfo.Changeset);
        }

        internal static BranchInfo DeserializeSingleBranchInfo(
            PlasticBinaryReader reader)
        {
            BranchInfo branchInfo = new BranchInfo();
            DeserializeRepObjectInfoFields(branchInfo, reader);

            if (branchInfo.Id == NullId)
                return null;

            branchInfo.Name = reader.ReadString();
            branchInfo.ParentBranch = reader.ReadInt64();
            branchInfo.Changeset = reader.ReadInt64();

            return branchInfo;
        }

        /// <summary>
        /// A link carries only its name after the common header.
        /// </summary>
        internal static void SerializeSingleLinkInfo(
            LinkInfo lnkInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(lnkInfo, writer);

            if (lnkInfo == null)
                return;

            writer.WriteString(lnkInfo.Name);
        }

        internal static LinkInfo DeserializeSingleLinkInfo(
            PlasticBinaryReader reader)
        {
            LinkInfo lnkInfo = new LinkInfo();
            DeserializeRepObjectInfoFields(lnkInfo, reader);

            if (lnkInfo.Id == NullId)
                return null;

            lnkInfo.Name = reader.ReadString();

            return lnkInfo;
        }

        /// <summary>
        /// A null item name is written as an empty string, and the type is narrowed to Int16, which
        /// the reader casts back to EnumItemType.
        /// </summary>
        internal static void SerializeSingleItemInfo(
            ItemInfo itemInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(itemInfo, writer);

            if (itemInfo == null)
                return;

            writer.WriteString((itemInfo.Name == null) ? string.Empty : itemInfo.Name);
            writer.WriteInt16((short)itemInfo.Type);
        }

        internal static ItemInfo DeserializeSingleItemInfo(
            PlasticBinaryReader reader)
        {
            ItemInfo itemInfo = new ItemInfo();
            DeserializeRepObjectInfoFields(itemInfo, reader);
            if (itemInfo.Id == NullId)
                return null;

            itemInfo.Name = reader.ReadString();
            itemInfo.Type = (EnumItemType)reader.ReadInt16();

            return itemInfo;
        }

        /// <summary>
        /// The changeset comes before the name, and DeserializeSingleMarkerInfo reads them in that
        /// order.
        /// </summary>
        internal static void SerializeSingleMarkerInfo(
            MarkerInfo mkInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(mkInfo, writer);

            if (mkInfo == null)
                return;

            writer.WriteInt64(mkInfo.Changeset);
            writer.WriteString(mkInfo.Name);
        }

        internal static MarkerInfo DeserializeSingleMarkerInfo(
            PlasticBinaryReader reader)
        {
            MarkerInfo mkInfo = new MarkerInfo();
            DeserializeRepObjectInfoFields(mkInfo, reader);

            if (mkInfo.Id == NullId)
                return null;

            mkInfo.Changeset = reader.ReadInt64();
            mkInfo.Name = reader.ReadString();

            return mkInfo;
        }

        /// <summary>
        /// An attribute carries only its name after the common header.
        /// </summary>
        internal static void SerializeSingleAttributeInfo(
            AttributeInfo attInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(attInfo, writer);

            if (attInfo == null)
                return;

            writer.WriteString(attInfo.Name);
        }

        internal static AttributeInfo DeserializeSingleAttributeInfo(
            PlasticBinaryReader reader)
        {
            AttributeInfo attInfo = new AttributeInfo();
            DeserializeRepObjectInfoFields(attInfo, reader);
            if (attInfo.Id == NullId)
                return null;

            attInfo.Name = reader.ReadString();

            return attInfo; 
        }

        /// <summary>
        /// After the header, writes the review id, the revision id and the location spec, read back
        /// in the same order.
        /// </summary>
        internal static void SerializeSingleReviewCommentInfo(
            ReviewCommentInfo commentInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(commentInfo, writer);

            if (commentInfo == null)
                return;

            writer.WriteInt64(commentInfo.ReviewId);
            writer.WriteInt64(commentInfo.RevisionId);
            writer.WriteString(commentInfo.LocationSpec);
        }

        internal static ReviewCommentInfo DeserializeSingleReviewCommentInfo(
            PlasticBinaryReader reader)
        {
            ReviewCommentInfo ret = new ReviewCommentInfo();
            DeserializeRepObjectInfoFields(ret, reader);

            if (ret.Id == NullId)
                return null;

            ret.ReviewId = reader.ReadInt64();
            ret.RevisionId = reader.ReadInt64();
            ret.LocationSpec = reader.ReadString();

            return ret;
        }

        /// <summary>
        /// After the header, writes the path, the tag (null or empty becomes an empty string), an
        /// Int32 branch count and then each branch id as Int64. BrIds must be non-null because its
        /// Length is read directly.
        /// </summary>
        internal static void SerializeSingleSecuredPathInfo(
            SecuredPathInfo pathInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfoFields(pathInfo, writer);

            if (pathInfo == null)
                return; 

            writer.WriteString(pathInfo.Path);
            writer.WriteString(string.IsNullOrEmpty(pathInfo.Tag) ? string.Empty : pathInfo.Tag);

            writer.WriteInt32(pathInfo.BrIds.Length);
            for (int i=0;i<pathInfo.BrIds.Length;i++)
            {
                writer.WriteInt64(pathInfo.BrIds[i]);
            }
        }

        /// <summary>
        /// The branch count goes through ReadCount, so a count of 3 reads three Int64 ids while a
        /// negative count throws. A tag written as empty comes back as an empty string, not null.
        /// </summary>
        internal static SecuredPathInfo DeserializeSingleSecuredPathInfo(
            PlasticBinaryReader reader)
        {
            SecuredPathInfo pathInfo = new SecuredPathInfo();
            DeserializeRepObjectInfoFields(pathInfo, reader);
            if (pathInfo.Id == NullId)
                return null;

            pathInfo.Path = reader.ReadString();
            pathInfo.Tag = reader.ReadString();

            int branchesCount = ReadCount(reader);
            List<long> brIds = new List<long>();

            for (int i=0;i<branchesCount;i++)
            {
                brIds.Add(reader.ReadInt64());
            }

            pathInfo.BrIds = brIds.ToArray();

            return pathInfo; 
        }

        /// <summary>
        /// Has no RepObjectInfo header. It writes its own Id, or NullId for null, followed by the
        /// server, the repository name and the GUID.
        /// </summary>
        internal static void SerializeReplicationSourceInfo(
            ReplicationSourceInfo repSrcInfo,
            PlasticBinaryWriter writer)
        {
            if (repSrcInfo == null)
            {
                writer.WriteInt64(NullId);
                return;
            }

            writer.WriteInt64(repSrcInfo.Id);
            writer.WriteString(repSrcInfo.Server);
            writer.WriteString(repSrcInfo.RepositoryName);
            SerializedObjectManager.SerializeGUID(repSrcInfo.GUID, writer);
        }

        /// <summary>
        /// The Id is read and checked before any object is created. On NullId nothing further is
        /// consumed and null is returned.
        /// </summary>
        internal static ReplicationSourceInfo DeserializeReplicationSourceInfo(
            PlasticBinaryReader reader)
        {
            long id = reader.ReadInt64();

            if (id == NullId)
                return null;

            ReplicationSourceInfo repSrcInfo = new ReplicationSourceInfo();
            repSrcInfo.Id = id;
            repSrcInfo.Server = reader.ReadString();
            repSrcInfo.RepositoryName = reader.ReadString();
            repSrcInfo.GUID = SerializedObjectManager.DeserializeGUID(reader);

            return repSrcInfo;
        }

        /// <summary>
        /// Shared check for every element count read in this class. A negative Int32, for example
        /// -1, throws InvalidDataException. Zero is accepted, and callers turn it into an empty
        /// result.
        /// </summary>
        static int ReadCount(PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            if (count < 0)
                throw new InvalidDataException(
                    "Negative element count in serialized data: " + count);

            return count;
        }

        /// <summary>
        /// Uses the manager's SerializeRepObjectInfo rather than SerializeRepObjectInfoFields, so
        /// the header format is whatever that manager writes, and owners are later resolved against
        /// the trailing SEID table. Layout is the header, IdAttribute, the source object's header,
        /// the attribute name and the value.
        /// </summary>
        static void SerializeAttributeRealizationInfo(
            SerializedObjectManager manager, 
            AttributeRealizationInfo attReInfo, 
            PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(attReInfo, writer);

            // Nothing beyond the header is written for a null entry. The reader returns null when
            // the Id read by the manager equals NullId.
            if (attReInfo == null)
                return;

            writer.WriteInt64(attReInfo.IdAttribute);
            manager.SerializeRepObjectInfo(attReInfo.SourceObject, writer);
            writer.WriteString(attReInfo.AttributeName);
            writer.WriteString(attReInfo.Value);
        }

        static AttributeRealizationInfo DeserializeAttributeRealizationInfo(
            SerializedObjectManager manager, 
            PlasticBinaryReader reader)
        {
            AttributeRealizationInfo attReInfo = new AttributeRealizationInfo();
            manager.DeserializeRepObjectInfo(attReInfo, reader);

            if (attReInfo.Id == NullId)
                return null;

            attReInfo.IdAttribute = reader.ReadInt64();
            attReInfo.SourceObject = new RepObjectInfo();
            manager.DeserializeRepObjectInfo(attReInfo.SourceObject, reader);
            attReInfo.AttributeName = reader.ReadString();
            attReInfo.Value = reader.ReadString();

            return attReInfo;
        }

        /// <summary>
        /// Shared tail for both repository-info variants: RepId, name, internal server name (null
        /// becomes empty), GUID, and the type byte when requested.
        /// </summary>
        static void SerializeRepositoryInfoWithoutOwner(
            RepositoryInfo repInfo,
            bool bSerializeRepositoryType,
            PlasticBinaryWriter writer)
        {
            SerializedObjectManager.SerializeRepId(repInfo.Id, writer);

            writer.WriteString(repInfo.Name);

            string internalServerName = repInfo.GetInternalServerName();
            internalServerName = (internalServerName == null) ? string.Empty : internalServerName;

            writer.WriteString(internalServerName);
            SerializedObjectManager.SerializeGUID(repInfo.GUID, writer);

            if (!bSerializeRepositoryType)
                return;

            // The repository type is narrowed to a single byte, which
            // DeserializeRepositoryInfoWithoutOwner casts back to RepositoryType.
            writer.WriteByte((byte)repInfo.Type);
        }

        /// <summary>
        /// Reads fields in the order SerializeRepositoryInfoWithoutOwner wrote them, then builds
        /// the result through CreateRepositoryInfoFromNetwork, using the owner the caller has
        /// already read.
        /// </summary>
        static RepositoryInfo DeserializeRepositoryInfoWithoutOwner(
            SEID owner, bool bDeserializeRepositoryType, PlasticBinaryReader reader)
        {
            RepId id = SerializedObjectManager.DeserializeRepId(reader);
            string name = reader.ReadString();
            string internalServerName = reader.ReadString();
            Guid guid = SerializedObjectManager.DeserializeGUID(reader);

            // If the type was not sent, the repository falls back to VCS.
            RepositoryType repType = RepositoryType.VCS;

            // The type byte is consumed only when the flag is set, and the flag must match the one
            // the writer used.
            if (bDeserializeRepositoryType)
                repType = (RepositoryType)reader.ReadByte();

            return RepositoryInfo.CreateRepositoryInfoFromNetwork(
                id, name, internalServerName, guid, repType, owner);
        }
    }
}
