/*
 * Writes and reads the binary wire form of security objects: ACLs and their entries, secured
 * paths, access tokens and the object infos an ACL can point at. Each polymorphic object goes out
 * as a one-byte type tag followed by its body. DeserializeObjectInfo and
 * DeserializeRepObjectInfoFromType switch on that tag to pick the matching reader, so each writer
 * and reader pair must consume the same fields in the same order. Lists of secured paths and
 * access tokens share a table of SEIDs and write short indexes into it. Nested objects, such as
 * inherited ACLs and link endpoints, recurse through the same tagged dispatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class SecurityHandlerMessagesSerialization
    {
        /// <summary>
        /// Type tags written ahead of each object body. DeserializeObjectInfo passes any tag it
        /// does not handle on to the RepObjectInfo switch, so a new tag must be unique across both
        /// the ObjectInfo and the RepObjectInfo kinds.
        /// </summary>
        const byte REPOBJECT_INFO = 0;
        const byte BRANCH_INFO = 1;
        const byte ITEM_INFO = 2;
        const byte REVISION_INFO = 3;
        const byte MARKER_INFO = 8;
        const byte LINK_INFO = 9;
        const byte LINKREALIZATION_INFO = 10;
        const byte ATTRIBUTE_INFO = 11;
        const byte ATTRIBUTEREALIZATION_INFO = 14;
        const byte CHANGESET_INFO = 15;
        const byte MOVEREALIZATION_INFO = 16;
        const byte REPOSITORY_INFO = 17;
        const byte REVIEW_INFO = 18;
        const byte REVIEWCOMMENT_INFO = 19;
        const byte SECUREDPATH_INFO = 20;
        /// <summary>
        /// These two tags are handled only by DeserializeObjectInfo, so passing them to
        /// DeserializeRepObjectInfo throws NotImplementedException.
        /// </summary>
        const byte TRIGGER_INFO = 253;
        const byte REPOSITORYSERVER_INFO = 254;
        /// <summary>
        /// Marks a null object: the tag is written with no body, and both readers return null for
        /// it.
        /// </summary>
        const byte NULL_INFO = 255;

        /// <summary>
        /// The cache dictionary is handed to the manager and written with SerializeSeidIndexCache
        /// only after all entries, so the SEID table comes after the entries in the stream.
        /// pathInfos must not be null, because its Count is written first.
        /// </summary>
        public static void SerializeSecuredPathInfoList(IList<SecuredPathInfo> pathInfos, PlasticBinaryWriter writer)
        {
            Dictionary<SEID, short> cache = new Dictionary<SEID, short>();
            SerializedObjectManager manager = new SerializedObjectManager(
                cache, true, true);

            writer.WriteInt32(pathInfos.Count);

            for (int i = 0; i < pathInfos.Count; i++)
            {
                SerializeSecuredPathInfo(manager, pathInfos[i], writer);
            }

            SerializeSeids.SerializeSeidIndexCache(cache, writer);
        }

        public static IList<SecuredPathInfo> DeserializeSecuredPathInfoList(PlasticBinaryReader reader)
        {
            // No cache is passed on this side, because the SEID table comes after the entries;
            // owners are resolved in the second loop once the table has been read.
            SerializedObjectManager manager = new SerializedObjectManager(
                null, true, true);

            int count = reader.ReadInt32();

            List<SecuredPathInfo> pathInfos = new List<SecuredPathInfo>();

            for (int i = 0; i < count; i++)
            {
                pathInfos.Add(DeserializeSecuredPathInfo(manager, reader));
            }

            SEID[] seidCache = SerializeSeids.DeserializeSeidArray(reader);

            // Null entries, which DeserializeSecuredPathInfo returns for an Id of -5, have no
            // owner to resolve and are skipped.
            for (int i = 0; i < count; i++)
            {
                if (pathInfos[i] == null)
                    continue;

                pathInfos[i].Owner = SerializeSeids.ResolveSeidField(
                    pathInfos[i].Owner, seidCache);
            }

            return pathInfos;
        }

        /// <summary>
        /// Writes AclId, the tagged creator object, the entry count and entries, an is-null flag
        /// for Inheritance, the inherited ACLs when present, and bSecuredObjectIsCreator, in that
        /// order. Entries must not be null, because its Length is written unconditionally.
        /// </summary>
        public static void SerializeAclInfo(AclInfo aclInfo, PlasticBinaryWriter writer)
        {
            writer.WriteInt64(aclInfo.AclId);
            SerializeObjectInfo(aclInfo.CreatorObject, writer);

            writer.WriteInt32(aclInfo.Entries.Length);

            for (int i = 0; i < aclInfo.Entries.Length; i++)
            {
                SerializeAclEntry(aclInfo.Entries[i], writer);
            }

            // The flag is true when Inheritance is null, and the count and nested ACLs follow only
            // when it is false. An empty array stays distinct from null: it writes false and then
            // a count of 0.
            writer.WriteBool(aclInfo.Inheritance == null);

            if (aclInfo.Inheritance != null)
            {
                writer.WriteInt32(aclInfo.Inheritance.Length);

                for (int i = 0; i < aclInfo.Inheritance.Length; i++)
                {
                    // Each inherited ACL goes through this same method, so the stream nests as
                    // deep as the inheritance chain.
                    SerializeAclInfo(aclInfo.Inheritance[i], writer);
                }
            }

            writer.WriteBool(aclInfo.bSecuredObjectIsCreator);
        }

        /// <summary>
        /// Mirrors SerializeAclInfo field by field. Entries is always set, to an empty array for a
        /// count of 0, while Inheritance keeps its default when the null flag is true.
        /// </summary>
        public static AclInfo DeserializeAclInfo(PlasticBinaryReader reader)
        {
            AclInfo aclInfo = new AclInfo();

            aclInfo.AclId = reader.ReadInt64();
            aclInfo.CreatorObject = DeserializeObjectInfo(reader);

            int cnt = reader.ReadInt32();

            List<AclEntry> entries = new List<AclEntry>();

            for (int i = 0; i < cnt; i++)
            {
                entries.Add(DeserializeAclEntry(reader));
            }

            aclInfo.Entries = entries.ToArray();

            bool isInheritanceNull = reader.ReadBoolean();

            if (!isInheritanceNull)
            {
                cnt = reader.ReadInt32();

                List<AclInfo> inheritance = new List<AclInfo>();

                for (int i = 0; i < cnt; i++)
                {
                    inheritance.Add(DeserializeAclInfo(reader));
                }

                aclInfo.Inheritance = inheritance.ToArray();
            }

            aclInfo.bSecuredObjectIsCreator = reader.ReadBoolean();

            return aclInfo;
        }

        /// <summary>
        /// An entry is the SEID followed by four 32-bit permission masks in a fixed order: Granted,
        /// Denied, OverrideGranted, OverrideDenied.
        /// </summary>
        public static void SerializeAclEntry(AclEntry aclEntry, PlasticBinaryWriter writer)
        {
            SerializedSecurityObjectManager.SerializeSEID(aclEntry.Seid, writer);

            writer.WriteInt32((int)aclEntry.Perm.Granted);
            writer.WriteInt32((int)aclEntry.Perm.Denied);
            writer.WriteInt32((int)aclEntry.Perm.OverrideGranted);
            writer.WriteInt32((int)aclEntry.Perm.OverrideDenied);
        }

        /// <summary>
        /// Reads the masks back in the writer's order and casts each integer straight to
        /// Permissions, so bits with no named flag come back unchanged.
        /// </summary>
        public static AclEntry DeserializeAclEntry(PlasticBinaryReader reader)
        {
            AclEntry entry = new AclEntry();

            entry.Seid = SerializedSecurityObjectManager.DeserializeSEID(reader);

            entry.Perm.Granted = (Permissions) reader.ReadInt32();
            entry.Perm.Denied = (Permissions) reader.ReadInt32();
            entry.Perm.OverrideGranted = (Permissions) reader.ReadInt32();
            entry.Perm.OverrideDenied = (Permissions) reader.ReadInt32();

            return entry;
        }

        /// <summary>
        /// The checks run in order and the first match picks the tag, so a type that passes more
        /// than one is-test gets the earliest tag. RepObjectInfo subtypes go to
        /// SerializeRepObjectInfo, which writes its own tag. Any other non-null type throws before
        /// a byte is written.
        /// </summary>
        public static void SerializeObjectInfo(ObjectInfo objInfo, PlasticBinaryWriter writer)
        {
            if (objInfo == null)
            {
                writer.WriteByte(NULL_INFO);
                return;
            }

            if (objInfo is RepositoryServerInfo)
            {
                writer.WriteByte(REPOSITORYSERVER_INFO);

                ObjectSerialization.SerializeRepositoryServerInfo(
                    objInfo as RepositoryServerInfo, writer);
                return;
            }

            if (objInfo is RepositoryInfo)
            {
                writer.WriteByte(REPOSITORY_INFO);

                // The same false argument is passed to DeserializeRepositoryInfo on the reading
                // side, so both sides agree.
                ObjectSerialization.SerializeRepositoryInfo(objInfo as RepositoryInfo,
                    false, writer);
                return;
            }

            if (objInfo is RepObjectInfo)
            {
                SerializeRepObjectInfo((RepObjectInfo)objInfo, writer);
                return;
            }

            if (objInfo is TriggerInfo)
            {
                writer.WriteByte(TRIGGER_INFO);

                // The two false flags match the ones DeserializeObjectInfo passes to
                // DeserializeTriggerInfo.
                TriggerHandlerMessagesSerialization.SerializeTriggerInfo(
                    objInfo as TriggerInfo, writer, false, false);
                return;
            }

            throw new NotImplementedException(string.Format(
                "Can't serialize object {0}", objInfo.GetType().ToString()));
        }

        /// <summary>
        /// Uses the same first-match order. A RepObjectInfo that is none of the listed subtypes
        /// falls through to REPOBJECT_INFO, which writes only its shared fields, so it reads back
        /// as a plain RepObjectInfo.
        /// </summary>
        public static void SerializeRepObjectInfo(RepObjectInfo objInfo, PlasticBinaryWriter writer)
        {
            if (objInfo == null)
            {
                writer.WriteByte(NULL_INFO);
                return;
            }

            if (objInfo is BranchInfo)
            {
                writer.WriteByte(BRANCH_INFO);
                ObjectSerialization.SerializeSingleBranchInfo(objInfo as BranchInfo, writer);
                return;
            }

            if (objInfo is ItemInfo)
            {
                writer.WriteByte(ITEM_INFO);
                ObjectSerialization.SerializeSingleItemInfo(objInfo as ItemInfo, writer);
                return;
            }

            if (objInfo is RevisionInfo)
            {
                writer.WriteByte(REVISION_INFO);
                // Revisions are written with hash options None, which matches the options used in
                // the reader's REVISION_INFO case.
                ObjectSerialization.SerializeSingleRevisionInfo(
                    objInfo as RevisionInfo, SerializeHashInfo.Options.None, writer);
                return;
            }

            if (objInfo is MarkerInfo)
            {
                writer.WriteByte(MARKER_INFO);
                ObjectSerialization.SerializeSingleMarkerInfo(objInfo as MarkerInfo, writer);
                return;
            }

            if (objInfo is LinkInfo)
            {
                writer.WriteByte(LINK_INFO);

                ObjectSerialization.SerializeSingleLinkInfo(objInfo as LinkInfo, writer);
                return;
            }

            if (objInfo is LinkRealizationInfo)
            {
                writer.WriteByte(LINKREALIZATION_INFO);

                SerializeSingleLinkRealizationInfo(
                    objInfo as LinkRealizationInfo, writer);
                return;
            }

            if (objInfo is AttributeInfo)
            {
                writer.WriteByte(ATTRIBUTE_INFO);

                ObjectSerialization.SerializeSingleAttributeInfo(objInfo as AttributeInfo, writer);
                return;
            }

            if (objInfo is AttributeRealizationInfo)
            {
                writer.WriteByte(ATTRIBUTEREALIZATION_INFO);

                SerializeSingleAttributeRealizationInfo(
                    objInfo as AttributeRealizationInfo, writer);
                return;
            }

            if (objInfo is ChangesetInfo)
            {
                writer.WriteByte(CHANGESET_INFO);
                ObjectSerialization.SerializeSingleChangesetInfo(objInfo as ChangesetInfo, writer);
                return;
            }

            if (objInfo is MoveRealizationInfo)
            {
                writer.WriteByte(MOVEREALIZATION_INFO);
                SerializeSingleMoveRealizationInfo(
                    objInfo as MoveRealizationInfo, SerializeHashInfo.Options.None, writer);
                return;
            }

            if (objInfo is ReviewInfo)
            {
                writer.WriteByte(REVIEW_INFO);
                // The REVIEW_INFO reader case repeats these flags and the null last argument;
                // changing only one side misaligns the rest of the stream.
                ReviewInfoSerialization.Serialize(
                    objInfo as ReviewInfo, writer,
                    ReviewInfoSerialization.Options.SerializeFIdAssignee |
                    ReviewInfoSerialization.Options.SerializeAssignee |
                    ReviewInfoSerialization.Options.UseInt32ForTargetType, null);
                return;
            }

            if (objInfo is ReviewCommentInfo)
            {
                writer.WriteByte(REVIEWCOMMENT_INFO);
                ObjectSerialization.SerializeSingleReviewCommentInfo(
                    objInfo as ReviewCommentInfo, writer);
                return;
            }

            if (objInfo is SecuredPathInfo)
            {
                writer.WriteByte(SECUREDPATH_INFO);
                ObjectSerialization.SerializeSingleSecuredPathInfo(objInfo as SecuredPathInfo, writer);
                return;
            }

            writer.WriteByte(REPOBJECT_INFO);
            ObjectSerialization.SerializeRepObjectInfoFields(objInfo, writer);
        }

        /// <summary>
        /// Handles the kinds that are not RepObjectInfo. Any other tag goes to
        /// DeserializeRepObjectInfoFromType, which throws for values it does not know.
        /// </summary>
        public static ObjectInfo DeserializeObjectInfo(PlasticBinaryReader reader)
        {
            byte objInfoType = reader.ReadByte();

            switch (objInfoType)
            {
                case NULL_INFO:
                    return null;
                case REPOSITORYSERVER_INFO:
                    return ObjectSerialization.DeserializeRepositoryServerInfo(reader);
                case REPOSITORY_INFO:
                    return ObjectSerialization.DeserializeRepositoryInfo(false, reader);
                case TRIGGER_INFO:
                    return TriggerHandlerMessagesSerialization.DeserializeTriggerInfo(
                        reader, false, false);
                default:
                    return DeserializeRepObjectInfoFromType(objInfoType, reader);
            }
        }

        /// <summary>
        /// Reads a tag written by SerializeRepObjectInfo and dispatches on it.
        /// </summary>
        public static RepObjectInfo DeserializeRepObjectInfo(PlasticBinaryReader reader)
        {
            byte type = reader.ReadByte();
            return DeserializeRepObjectInfoFromType(type, reader);
        }

        static RepObjectInfo DeserializeRepObjectInfoFromType(
            byte type, PlasticBinaryReader reader)
        {
            switch (type)
            {
                case NULL_INFO:
                    return null;
                // Fallback kind: only the shared fields are read, into a new RepObjectInfo.
                case REPOBJECT_INFO:
                    RepObjectInfo repObjInfo = new RepObjectInfo();
                    ObjectSerialization.DeserializeRepObjectInfoFields(repObjInfo, reader);
                    return repObjInfo;
                case BRANCH_INFO:
                    return ObjectSerialization.DeserializeSingleBranchInfo(reader);
                case ITEM_INFO:
                    return ObjectSerialization.DeserializeSingleItemInfo(reader);
                case REVISION_INFO:
                    return ObjectSerialization.DeserializeSingleRevisionInfo(
                        SerializeHashInfo.Options.None, reader);
                case MARKER_INFO:
                    return ObjectSerialization.DeserializeSingleMarkerInfo(reader);
                case LINK_INFO:
                    return ObjectSerialization.DeserializeSingleLinkInfo(reader);
                case LINKREALIZATION_INFO:
                    return DeserializeSingleLinkRealizationInfo(reader);
                case ATTRIBUTE_INFO:
                    return ObjectSerialization.DeserializeSingleAttributeInfo(reader);
                case ATTRIBUTEREALIZATION_INFO:
                    return DeserializeSingleAttributeRealizationInfo(reader);
                case CHANGESET_INFO:
                    return ObjectSerialization.DeserializeSingleChangesetInfo(reader);
                case MOVEREALIZATION_INFO:
                    return DeserializeSingleMoveRealizationInfo(
                        SerializeHashInfo.Options.None, reader);
                case REVIEW_INFO:
                    return ReviewInfoSerialization.Deserialize(
                        reader,
                        ReviewInfoSerialization.Options.SerializeFIdAssignee |
                        ReviewInfoSerialization.Options.SerializeAssignee |
                        ReviewInfoSerialization.Options.UseInt32ForTargetType, null);
                case REVIEWCOMMENT_INFO:
                    return ObjectSerialization.DeserializeSingleReviewCommentInfo(reader);
                case SECUREDPATH_INFO:
                    return ObjectSerialization.DeserializeSingleSecuredPathInfo(reader);
                default:
                    throw new NotImplementedException(string.Format(
                        "Can't deserialize object of type {0}", type));
            }
        }

        /// <summary>
        /// The manager call runs even when pathInfo is null. Only a non-null entry adds Path, Tag,
        /// the branch-id count and the ids. BrIds must not be null.
        /// </summary>
        internal static void SerializeSecuredPathInfo(SerializedObjectManager manager,
            SecuredPathInfo pathInfo, PlasticBinaryWriter writer)
        {
            manager.SerializeRepObjectInfo(pathInfo, writer);

            if (pathInfo == null)
                return;

            writer.WriteString(pathInfo.Path);
            // A null Tag is written as an empty string, so it reads back as empty rather than
            // null.
            writer.WriteString(string.IsNullOrEmpty(pathInfo.Tag) ? string.Empty : pathInfo.Tag);
            writer.WriteInt32(pathInfo.BrIds.Length);

            for (int i = 0; i < pathInfo.BrIds.Length; i++)
            {
                writer.WriteInt64(pathInfo.BrIds[i]);
            }
        }

        internal static SecuredPathInfo DeserializeSecuredPathInfo(SerializedObjectManager manager,
            PlasticBinaryReader reader)
        {
            SecuredPathInfo pathInfo = new SecuredPathInfo();

            manager.DeserializeRepObjectInfo(pathInfo, reader);

            // An Id of -5 ends the entry after the shared fields and yields null, so none of the
            // path fields are read.
            if (pathInfo.Id == -5)
                return null;

            pathInfo.Path = reader.ReadString();
            pathInfo.Tag = reader.ReadString();

            int brIdsCount = reader.ReadInt32();
            List<long> brIds = new List<long>();

            for (int i = 0; i < brIdsCount; i++)
            {
                brIds.Add(reader.ReadInt64());
            }

            pathInfo.BrIds = brIds.ToArray();

            return pathInfo;
        }

        /// <summary>
        /// Unlike the secured path list, the SEID table goes before the entries. A first pass
        /// indexes every owner, then the table is written, then each token writes its common fields
        /// and its owner's index. A null or empty list writes only a count of 0, so null reads back
        /// as an empty list.
        /// </summary>
        internal static void SerializeAccessTokenInfoList(
        List<AccessTokenInfo> accessTokenInfoList, PlasticBinaryWriter writer)
        {
            if (accessTokenInfoList == null || accessTokenInfoList.Count == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(accessTokenInfoList.Count);

            Dictionary<SEID, short> seidIndexCache = new Dictionary<SEID, short>();
            foreach (AccessTokenInfo accessToken in accessTokenInfoList)
                SerializeSeids.IndexSeid(accessToken.Owner, seidIndexCache);
            SerializeSeids.SerializeSeidIndexCache(seidIndexCache, writer);

            foreach (AccessTokenInfo accessToken in accessTokenInfoList)
            {
                SerializeAccessTokenInfoCommonFields(accessToken, writer);
                SerializeSeids.SerializeSeidIndex(accessToken.Owner, seidIndexCache, writer);
            }
        }

        /// <summary>
        /// A count of 0 returns an empty list without reading a SEID table, because the writer
        /// writes none in that case.
        /// </summary>
        internal static List<AccessTokenInfo> DeserializeAccessTokenInfoList(
            PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();

            List<AccessTokenInfo> ret = new List<AccessTokenInfo>();

            if (count == 0)
                return ret;

            SEID[] seidIndexCache = SerializeSeids.DeserializeSeidArray(reader);

            for (int i = 0; i < count; i++)
            {
                AccessTokenInfo accessToken = new AccessTokenInfo();
                DeserializeAccessTokenInfoCommonFields(accessToken, reader);
                accessToken.Owner = SerializeSeids.DeserializeSeidFromIndex(
                    seidIndexCache, reader);

                ret.Add(accessToken);
            }

            return ret;
        }

        /// <summary>
        /// A single token carries its full SEID rather than a table index, so this pair and the
        /// list format cannot read each other's output.
        /// </summary>
        internal static void SerializeSingleAccessTokenInfo(
            AccessTokenInfo accessTokenInfo,
            PlasticBinaryWriter writer)
        {
            SerializeAccessTokenInfoCommonFields(accessTokenInfo, writer);
            SerializedSecurityObjectManager.SerializeSEID(accessTokenInfo.Owner, writer);
        }

        internal static AccessTokenInfo DeserializeSingleAccessTokenInfo(
            PlasticBinaryReader reader)
        {
            AccessTokenInfo accessTokenInfo = new AccessTokenInfo();
            DeserializeAccessTokenInfoCommonFields(accessTokenInfo, reader);
            accessTokenInfo.Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);
            return accessTokenInfo;
        }

        /// <summary>
        /// Writes the GUID, the description and three timestamps as raw ticks; the DateTimeKind is
        /// not stored.
        /// </summary>
        static void SerializeAccessTokenInfoCommonFields(
            AccessTokenInfo accessTokenInfo,
            PlasticBinaryWriter writer)
        {
            SerializedObjectManager.SerializeGUID(accessTokenInfo.Id, writer);
            writer.WriteString(accessTokenInfo.Description);
            writer.WriteInt64(accessTokenInfo.UtcTimeStamp.Ticks);
            writer.WriteInt64(accessTokenInfo.ExpirationUtcTimeStamp.Ticks);
            writer.WriteInt64(accessTokenInfo.LastUseUtcTimeStamp.Ticks);
        }

        /// <summary>
        /// Each timestamp comes back as DateTimeKind.Utc with unchanged ticks, whatever kind it had
        /// when written; for example, a Local 10:00 returns as 10:00 UTC with no conversion.
        /// </summary>
        static void DeserializeAccessTokenInfoCommonFields(
            AccessTokenInfo accessTokenInfo,
            PlasticBinaryReader reader)
        {
            accessTokenInfo.Id = SerializedObjectManager.DeserializeGUID(reader);
            accessTokenInfo.Description = reader.ReadString();
            accessTokenInfo.UtcTimeStamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            accessTokenInfo.ExpirationUtcTimeStamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            accessTokenInfo.LastUseUtcTimeStamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
        }

        /// <summary>
        /// After the shared fields, writes IdAttribute, the source object's shared fields with no
        /// type tag, the name and the value. With no tag, the reader rebuilds SourceObject as a
        /// plain RepObjectInfo, whatever its subtype was.
        /// </summary>
        static void SerializeSingleAttributeRealizationInfo(AttributeRealizationInfo attReInfo,
            PlasticBinaryWriter writer)
        {
            ObjectSerialization.SerializeRepObjectInfoFields(attReInfo, writer);

            if (attReInfo == null)
                return;

            writer.WriteInt64(attReInfo.IdAttribute);
            ObjectSerialization.SerializeRepObjectInfoFields(attReInfo.SourceObject, writer);

            writer.WriteString(attReInfo.AttributeName);
            writer.WriteString(attReInfo.Value);
        }

        static AttributeRealizationInfo DeserializeSingleAttributeRealizationInfo(
            PlasticBinaryReader reader)
        {
            AttributeRealizationInfo attReIfo = new AttributeRealizationInfo();
            ObjectSerialization.DeserializeRepObjectInfoFields(attReIfo, reader);

            // An Id of -5 yields null and stops before the attribute fields.
            if (attReIfo.Id == -5)
                return null;

            attReIfo.IdAttribute = reader.ReadInt64();
            attReIfo.SourceObject = new RepObjectInfo();
            ObjectSerialization.DeserializeRepObjectInfoFields(attReIfo.SourceObject, reader);

            attReIfo.AttributeName = reader.ReadString();
            attReIfo.Value = reader.ReadString();
            return attReIfo;
        }

        /// <summary>
        /// Source and destination go through SerializeRepObjectInfo with a tag, so their subtypes
        /// and a null endpoint, written as NULL_INFO, survive the round trip. A null LinkName is
        /// written as empty.
        /// </summary>
        static void SerializeSingleLinkRealizationInfo(LinkRealizationInfo lnkInfo,
            PlasticBinaryWriter writer)
        {
            ObjectSerialization.SerializeRepObjectInfoFields(lnkInfo, writer);

            if (lnkInfo == null)
                return;

            writer.WriteInt64(lnkInfo.IdLink);
            writer.WriteString(string.IsNullOrEmpty(lnkInfo.LinkName) ? string.Empty : lnkInfo.LinkName);

            SerializeRepObjectInfo(lnkInfo.SourceObject, writer);
            SerializeRepObjectInfo(lnkInfo.DestinationObject, writer);
        }

        static LinkRealizationInfo DeserializeSingleLinkRealizationInfo(
            PlasticBinaryReader reader)
        {
            LinkRealizationInfo lnkInfo = new LinkRealizationInfo();
            ObjectSerialization.DeserializeRepObjectInfoFields(lnkInfo, reader);

            if (lnkInfo.Id == -5)
                return null;

            lnkInfo.IdLink = reader.ReadInt64();
            lnkInfo.LinkName = reader.ReadString();

            // Each endpoint reads its own tag first, matching the tagged writes on the serializing
            // side.
            lnkInfo.SourceObject = DeserializeRepObjectInfo(reader);
            lnkInfo.DestinationObject = DeserializeRepObjectInfo(reader);
            return lnkInfo;
        }

        /// <summary>
        /// Writes ItemId, then the source directory revision and path, then the destination
        /// revision and path. The hash options go to both revision writes, and the reader must be
        /// given the same options; both dispatch sites here pass None.
        /// </summary>
        static void SerializeSingleMoveRealizationInfo(MoveRealizationInfo mvInfo,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            ObjectSerialization.SerializeRepObjectInfoFields(mvInfo, writer);

            if (mvInfo == null)
                return;

            writer.WriteInt64(mvInfo.ItemId);

            ObjectSerialization.SerializeSingleRevisionInfo(
                mvInfo.SrcDirRev, hashInfoSerializationOptions, writer);
            writer.WriteString(mvInfo.SrcCmPath);

            ObjectSerialization.SerializeSingleRevisionInfo(
                mvInfo.DstDirRev, hashInfoSerializationOptions, writer);
            writer.WriteString(mvInfo.DstCmPath);
        }

        /// <summary>
        /// Reads the fields in the writer's order; an Id of -5 after the shared fields returns
        /// null.
        /// </summary>
        static MoveRealizationInfo DeserializeSingleMoveRealizationInfo(
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            MoveRealizationInfo mvInfo = new MoveRealizationInfo();
            ObjectSerialization.DeserializeRepObjectInfoFields(mvInfo, reader);

            if (mvInfo.Id == -5)
                return null;

            mvInfo.ItemId = reader.ReadInt64();
            mvInfo.SrcDirRev = ObjectSerialization.DeserializeSingleRevisionInfo(
                hashInfoSerializationOptions, reader);
            mvInfo.SrcCmPath = reader.ReadString();

            mvInfo.DstDirRev = ObjectSerialization.DeserializeSingleRevisionInfo(
                hashInfoSerializationOptions, reader);
            mvInfo.DstCmPath = reader.ReadString();

            return mvInfo;
        }
    }//SecurityHandlerMessagesSerialization
}//PlasticPipe.PlasticProtocol.Messages.Serialization
