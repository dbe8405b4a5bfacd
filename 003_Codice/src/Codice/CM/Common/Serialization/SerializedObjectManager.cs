/*
 * Converts repository metadata to and from a binary stream through PlasticBinaryWriter and
 * PlasticBinaryReader. It handles object headers, revisions, changesets, branches, markers, items,
 * attributes, comments, xlinks, directory children, differences and merge conflicts. Each
 * Serialize routine writes fields in a fixed order, and its Deserialize counterpart must read them
 * back in exactly that order, so the two sides change together. Most records begin with the common
 * header from SerializeRepObjectInfo; a null object is written as only the sentinel id, and
 * readers return null on seeing it. Differences and merge conflicts start with a type byte that
 * selects the layout that follows, and conflicts nest differences and sometimes further conflicts.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.Utils;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// An instance holds three settings fixed at construction: the SEID index cache, whether the
    /// header carries a RepId, and whether owners are read back. Instance methods pass these to the
    /// static header routines, so a writer and a reader must be built with matching settings to
    /// agree on the layout.
    /// </summary>
    public class SerializedObjectManager
    {
        /// <summary>
        /// Mirrors SerializeXlink field by field. The leading GUID doubles as the null marker, so
        /// when it equals GUID_FOR_NULL_OBJECT nothing more is read and the stream is left just
        /// past the GUID.
        /// </summary>
        public static Xlink DeserializeXlink(PlasticBinaryReader reader)
        {
            Guid guid = DeserializeGUID(reader);
            if (guid == GUID_FOR_NULL_OBJECT)
            {
                return null;
            }

            Xlink xlink = new Xlink();
            xlink.GUID = guid;
            // From here the order must stay identical to SerializeXlink: Writable, Root, Name,
            // changeset GUID, RepSpec, the two relative flags, then the expansion rules.
            xlink.Writable = reader.ReadBoolean();
            xlink.Root = reader.ReadString();
            xlink.Name = reader.ReadString();
            xlink.ChangesetGuid = DeserializeGUID(reader);
            xlink.RepSpec = DeserializeRepSpec(reader);
            xlink.RelativeRepository = reader.ReadBoolean();
            xlink.RelativeServer = reader.ReadBoolean();

            // Ends with a nested count-prefixed list, so an Xlink record has no fixed length and
            // can only be skipped by reading it in full.
            xlink.ExpansionRules = DeserializeExpansionRules(reader);

            return xlink;
        }

        /// <summary>
        /// Every GUID in this format goes through SerializedGuid, so a GUID is written the same way
        /// wherever it appears.
        /// </summary>
        public static void SerializeGUID(Guid guid, PlasticBinaryWriter writer)
        {
            SerializedGuid.Serialize(guid, writer);
        }

        /// <summary>
        /// Reads one GUID in the encoding written by SerializeGUID.
        /// </summary>
        public static Guid DeserializeGUID(PlasticBinaryReader reader)
        {
            return SerializedGuid.Deserialize(reader);
        }

        /// <summary>
        /// seidCache may be null. In that case SerializeRepObjectInfo writes no owner field and
        /// GetSeidIndex returns -1. The dictionary reference is stored, not copied, so the caller's
        /// dictionary is the one passed to SerializeSeids.GetOrAddSeidIndexFromCache.
        /// </summary>
        internal SerializedObjectManager(
            Dictionary<SEID, short> seidCache,
            bool bSerializeRepId,
            bool bSerializeSeid)
        {
            mSeidCache = seidCache;
            mbSerializeRepId = bSerializeRepId;
            mbSerializeSeid = bSerializeSeid;
        }

        /// <summary>
        /// Tells callers whether owners travel as cache indexes, the same flag this instance passes
        /// to DeserializeRepObjectInfo as bUseSeidCache.
        /// </summary>
        internal bool HasToSerializeSeid()
        {
            return mbSerializeSeid;
        }

        /// <summary>
        /// Returns -1 when there is no cache; otherwise it returns the short index that
        /// SerializeSeids gives for this SEID in the shared cache.
        /// </summary>
        internal short GetSeidIndex(SEID seid)
        {
            if (mSeidCache == null)
                return -1;

            return SerializeSeids.GetOrAddSeidIndexFromCache(
                seid, mSeidCache);
        }

        /// <summary>
        /// Uses the object's own UtcTimeStamp. GetTimeStamp copes with a null object, and the
        /// header then writes only the sentinel.
        /// </summary>
        internal void SerializeRepObjectInfo(
            RepObjectInfo repObjInfo,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                repObjInfo, GetTimeStamp(repObjInfo), writer, mSeidCache,
                mbSerializeRepId);
        }

        /// <summary>
        /// Writes the shared header as: Int64 id, comment string, an optional Int16 owner index
        /// (only when seidCache is non-null), an optional RepId of two UInt32 values (only when
        /// bSerializeRepId), then the timestamp ticks as 64 bits. The timestamp is a parameter
        /// rather than being read from the object, so callers decide which time goes on the stream.
        /// </summary>
        internal static void SerializeRepObjectInfo(
            RepObjectInfo repObjInfo,
            DateTime timestamp,
            PlasticBinaryWriter writer,
            Dictionary<SEID, short> seidCache,
            bool bSerializeRepId)
        {
            // A null object costs only the 8-byte sentinel id, and every type-specific serializer
            // returns right after this call when its object is null.
            if (repObjInfo == null)
            {
                writer.WriteInt64(ID_FOR_NULL_OBJECT);
                return;
            }

            writer.WriteInt64(repObjInfo.Id);

            // A null comment goes out as an empty string, so after a round trip the comment is ""
            // rather than null.
            if (repObjInfo.Comment == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(repObjInfo.Comment);

            // The owner is written as a short index into the shared cache rather than as a full
            // SEID, which keeps each header small.
            if (seidCache != null)
                writer.WriteInt16(SerializeSeids.GetOrAddSeidIndexFromCache(
                    repObjInfo.Owner, seidCache));

            if (bSerializeRepId)
                SerializeRepId(repObjInfo.RepId, writer);

            // DateTime ticks are never negative, so this unsigned write and the signed Int64 read
            // in DeserializeRepObjectInfo give the same value.
            writer.WriteUInt64((UInt64)timestamp.Ticks);
        }

        /// <summary>
        /// Uses this instance's flags, so it reads what an instance built with the same settings
        /// wrote.
        /// </summary>
        internal void DeserializeRepObjectInfo(
            RepObjectInfo repObjInfo,
            PlasticBinaryReader reader)
        {
            DeserializeRepObjectInfo(
                repObjInfo, reader, mbSerializeSeid, mbSerializeRepId);
        }

        /// <summary>
        /// Fills the supplied object in place instead of creating one. Callers create the concrete
        /// subtype, call this, and then check Id against ID_FOR_NULL_OBJECT to decide whether to
        /// return null.
        /// </summary>
        internal static void DeserializeRepObjectInfo(
            RepObjectInfo repObjInfo,
            PlasticBinaryReader reader,
            bool bUseSeidCache,
            bool bSerializeRepId)
        {
            repObjInfo.Id = reader.ReadInt64();

            // On the sentinel only the id has been consumed, and the other header fields keep
            // whatever values the object already had.
            if (repObjInfo.Id == ID_FOR_NULL_OBJECT)
                return;

            repObjInfo.Comment = reader.ReadString();

            // The owner comes back as a SEID built from the index's decimal text. For example,
            // index 3 becomes a SEID with the string "3"; turning that index back into the real
            // owner is left to the caller.
            if (bUseSeidCache)
                repObjInfo.Owner = new SEID(reader.ReadInt16().ToString(), false);

            // Without a RepId on the stream, the field is set to RepId.Invalid so it never keeps a
            // stale value.
            if (bSerializeRepId)
                repObjInfo.RepId = DeserializeRepId(reader);
            else
                repObjInfo.RepId = RepId.Invalid;

            Int64 timestamp = reader.ReadInt64();
            // new DateTime(long) gives a value of Unspecified kind; the ticks are taken as UTC
            // only through the property they are stored in.
            repObjInfo.UtcTimeStamp = new DateTime(timestamp);
        }

        /// <summary>
        /// Copies the five header fields from one object to another. A null source leaves the
        /// target untouched, and the target must be non-null.
        /// </summary>
        internal static void CopyRepObject(
            RepObjectInfo repObjInfo,
            RepObjectInfo target)
        {
            if (repObjInfo == null)
                return;

            target.Comment = repObjInfo.Comment;
            target.Id = repObjInfo.Id;
            target.Owner = repObjInfo.Owner;
            target.RepId = repObjInfo.RepId;
            target.UtcTimeStamp = repObjInfo.UtcTimeStamp;
        }

        /// <summary>
        /// Eight bytes: Id first, then DeprecatedModuleId. DeserializeRepId reads them in that
        /// order.
        /// </summary>
        internal static void SerializeRepId(
            RepId repId, PlasticBinaryWriter writer)
        {
            writer.WriteUInt32(repId.Id);
            writer.WriteUInt32(repId.DeprecatedModuleId);
        }

        internal static RepId DeserializeRepId(PlasticBinaryReader reader)
        {
            // C# evaluates arguments left to right, so the first UInt32 read becomes Id and the
            // second DeprecatedModuleId, matching SerializeRepId.
            return new RepId(reader.ReadUInt32(), reader.ReadUInt32());
        }

        /// <summary>
        /// Overload that takes the timestamp from the revision itself before delegating to the full
        /// version below.
        /// </summary>
        internal void SerializeRevisionInfo(
            RevisionInfo revInfo,
            bool bIncludeGuid,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeRevisionInfo(
                revInfo, GetTimeStamp(revInfo), bIncludeGuid, 
                hashInfoSerializationOptions, writer);
        }

        /// <summary>
        /// DateTime.MinValue for a null object. The value is never written, because a null header
        /// emits only the sentinel id.
        /// </summary>
        internal static DateTime GetTimeStamp(RepObjectInfo repObjInfo)
        {
            if (repObjInfo == null)
                return DateTime.MinValue;

            return repObjInfo.UtcTimeStamp;
        }

        /// <summary>
        /// Layout after the header: an optional GUID (only when bSerializeGuid), branch id,
        /// changeset, hash, item id, parent id, size, and type as Int16. The reader must be given
        /// the same GUID flag and hash options, or every later field shifts.
        /// </summary>
        internal void SerializeRevisionInfo(
            RevisionInfo revInfo,
            DateTime timestamp,
            bool bSerializeGuid,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                revInfo, timestamp, writer, mSeidCache, mbSerializeRepId);

            // The header has already written the null sentinel, so nothing else belongs to a null
            // revision.
            if (revInfo == null)
                return;

            if (bSerializeGuid)
                SerializeGUID(revInfo.GUID, writer);

            writer.WriteInt64(revInfo.BranchId);
            writer.WriteInt64(revInfo.Changeset);
            // The hash encoding depends on the options passed in, so its length on the stream is
            // not fixed by this method.
            SerializeHashInfo.Serialize(
                revInfo.Hash, hashInfoSerializationOptions, writer);
            writer.WriteInt64(revInfo.ItemId);
            writer.WriteInt64(revInfo.ParentId);
            writer.WriteInt64(revInfo.Size);
            // The revision type is narrowed to 16 bits here and cast back from Int16 in
            // DeserializeRevisionInfo.
            writer.WriteInt16((Int16)revInfo.Type);
        }

        /// <summary>
        /// Returns null when the header id is the sentinel, after consuming only those 8 bytes.
        /// Differences and conflicts rely on this when a side has no revision.
        /// </summary>
        internal RevisionInfo DeserializeRevisionInfo(
            bool bIncludeGuid,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            RevisionInfo revInfo = new RevisionInfo();

            DeserializeRepObjectInfo(
                revInfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (revInfo.Id == ID_FOR_NULL_OBJECT)
            {
                return null;
            }

            if (bIncludeGuid)
            {
                revInfo.GUID = DeserializeGUID(reader);
            }

            revInfo.BranchId = reader.ReadInt64();
            revInfo.Changeset = reader.ReadInt64();
            revInfo.Hash = SerializeHashInfo.Deserialize(
                hashInfoSerializationOptions, reader);
            revInfo.ItemId = reader.ReadInt64();
            revInfo.ParentId = reader.ReadInt64();
            revInfo.Size = reader.ReadInt64();
            revInfo.Type = (EnumRevisionType)reader.ReadInt16();

            return revInfo;
        }

        /// <summary>
        /// Unlike the other records, this one has no null handling and no header. repInfo must be
        /// non-null, and the owner is written as a full SEID through
        /// SerializedSecurityObjectManager, not as a cache index.
        /// </summary>
        internal static void SerializeClientSideRepositoryInfo(
            RepositoryInfo repInfo,
            PlasticBinaryWriter writer)
        {
            SerializedSecurityObjectManager.SerializeSEID(
                repInfo.Owner, writer);
            SerializeRepId(repInfo.Id, writer);
            writer.WriteString(repInfo.Name);

            string sServer = repInfo.Server;
            writer.WriteString(sServer);

            SerializeGUID(repInfo.GUID, writer);
        }

        /// <summary>
        /// Reads owner, RepId, name, server and GUID in the order SerializeClientSideRepositoryInfo
        /// wrote them.
        /// </summary>
        internal static RepositoryInfo DeserializeClientSideRepositoryInfo(
            PlasticBinaryReader reader)
        {
            SEID seidOwner =
                SerializedSecurityObjectManager.DeserializeSEID(reader);

            RepId repid = DeserializeRepId(reader);

            String sRepName = reader.ReadString();
            String sServer = reader.ReadString();

            Guid repGuid = DeserializeGUID(reader);

            // The repository type is not part of this layout, so it is always rebuilt as
            // RepositoryType.Unknown.
            return RepositoryInfo.CreateRepositoryInfoFromNetwork(
                repid, sRepName, sServer, repGuid,
                RepositoryType.Unknown, seidOwner);
        }

        /// <summary>
        /// Name then server; repSpec must be non-null because there is no null marker.
        /// </summary>
        internal static void SerializeRepSpec(
            RepositorySpec repSpec, PlasticBinaryWriter writer)
        {
            writer.WriteString(repSpec.Name);
            writer.WriteString(repSpec.Server);
        }

        internal static RepositorySpec DeserializeRepSpec(
            PlasticBinaryReader reader)
        {
            // Arguments are evaluated left to right, so the first string read is the name and the
            // second the server, matching SerializeRepSpec.
            return RepositorySpec.BuildFromNameAndResolvedServer(
                reader.ReadString(), reader.ReadString());
        }

        /// <summary>
        /// Layout after the header: GUID (always present for changesets), branch id, root revision
        /// id, changeset id, parent id, then the completeness flag.
        /// </summary>
        internal void SerializeChangesetInfo(
            ChangesetInfo csetinfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                csetinfo, GetTimeStamp(csetinfo), writer, mSeidCache,
                mbSerializeRepId);

            if (csetinfo == null)
                return;

            SerializeGUID(csetinfo.GUID, writer);
            writer.WriteInt64(csetinfo.BranchId);
            writer.WriteInt64(csetinfo.RootRevId);
            writer.WriteInt64(csetinfo.ChangesetId);
            writer.WriteInt64(csetinfo.ParentId);
            writer.WriteBool(csetinfo.bIsComplete);
        }

        /// <summary>
        /// Returns the changeset as Object, or null when the header carries the sentinel id.
        /// </summary>
        internal Object DeserializeChangesetInfo(PlasticBinaryReader reader)
        {
            ChangesetInfo csetinfo = new ChangesetInfo();
            DeserializeRepObjectInfo(
                csetinfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (csetinfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            csetinfo.GUID = DeserializeGUID(reader);
            csetinfo.BranchId = reader.ReadInt64();
            csetinfo.RootRevId = reader.ReadInt64();
            csetinfo.ChangesetId = reader.ReadInt64();
            csetinfo.ParentId = reader.ReadInt64();
            csetinfo.bIsComplete = reader.ReadBoolean();

            return csetinfo;
        }

        /// <summary>
        /// Fills an existing ChangesetInfo by reading into a fresh instance and copying its fields
        /// across. When the stream holds the null sentinel, the target is left as it was.
        /// </summary>
        internal void DeserializeChangesetInfo(
            ChangesetInfo chInfo,
            PlasticBinaryReader reader)
        {
            ChangesetInfo chInfoNew = (ChangesetInfo)DeserializeChangesetInfo(reader);

            if (chInfoNew == null)
                return;

            chInfo.BranchId = chInfoNew.BranchId;
            chInfo.ChangesetId = chInfoNew.ChangesetId;
            chInfo.ParentId = chInfoNew.ParentId;
            chInfo.Comment = chInfoNew.Comment;
            chInfo.Id = chInfoNew.Id;
            chInfo.ParentId = chInfoNew.ParentId;
            chInfo.Owner = chInfoNew.Owner;
            chInfo.RepId = chInfoNew.RepId;
            chInfo.UtcTimeStamp = chInfoNew.UtcTimeStamp;
            chInfo.GUID = chInfoNew.GUID;
            chInfo.bIsComplete = chInfoNew.bIsComplete;
            chInfo.RootRevId = chInfoNew.RootRevId;
        }

        /// <summary>
        /// After the header: name, parent branch id, then changeset.
        /// </summary>
        internal void SerializeBranchInfo(
            BranchInfo brInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                brInfo, GetTimeStamp(brInfo), writer, mSeidCache,
                mbSerializeRepId);

            if (brInfo == null)
                return;

            writer.WriteString(brInfo.Name);
            writer.WriteInt64(brInfo.ParentBranch);
            writer.WriteInt64(brInfo.Changeset);
        }

        /// <summary>
        /// Returns null on the sentinel id; otherwise reads name, parent branch and changeset in
        /// write order.
        /// </summary>
        internal Object DeserializeBranchInfo(PlasticBinaryReader reader)
        {
            BranchInfo brInfo = new BranchInfo();
            DeserializeRepObjectInfo(
                brInfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (brInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            brInfo.Name = reader.ReadString();
            brInfo.ParentBranch = reader.ReadInt64();
            brInfo.Changeset = reader.ReadInt64();

            return brInfo;
        }

        /// <summary>
        /// A link record is the header followed by a single name string.
        /// </summary>
        internal void SerializeLinkInfo(
            LinkInfo lnkInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                lnkInfo, GetTimeStamp(lnkInfo), writer, mSeidCache,
                mbSerializeRepId);

            if (lnkInfo == null)
                return;

            writer.WriteString(lnkInfo.Name);
        }

        /// <summary>
        /// Returns null on the sentinel id; otherwise reads the name that follows the header.
        /// </summary>
        internal Object DeserializeLinkInfo(PlasticBinaryReader reader)
        {
            LinkInfo lnkInfo = new LinkInfo();
            DeserializeRepObjectInfo(
                lnkInfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (lnkInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            lnkInfo.Name = reader.ReadString();

            return lnkInfo;
        }

        /// <summary>
        /// After the header: name, with null written as empty, then the item type as Int16.
        /// </summary>
        internal void SerializeItemInfo(
            ItemInfo itemInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                itemInfo, GetTimeStamp(itemInfo), writer, mSeidCache,
                mbSerializeRepId);

            if (itemInfo == null)
                return;

            if (itemInfo.Name == null)
                writer.WriteString(string.Empty);
            else
                writer.WriteString(itemInfo.Name);

            writer.WriteInt16((Int16)itemInfo.Type);
        }

        /// <summary>
        /// Returns null on the sentinel id; otherwise reads name and type, so a null name written
        /// earlier comes back as "".
        /// </summary>
        internal Object DeserializeItemInfo(PlasticBinaryReader reader)
        {
            ItemInfo itemInfo = new ItemInfo();
            DeserializeRepObjectInfo(
                itemInfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (itemInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            itemInfo.Name = reader.ReadString();
            itemInfo.Type = (EnumItemType)reader.ReadInt16();

            return itemInfo;
        }

        /// <summary>
        /// Markers write the changeset before the name, the reverse of the name-first order used
        /// for branches, and the reader depends on that order.
        /// </summary>
        internal void SerializeMarkerInfo(
            MarkerInfo mkInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                mkInfo, GetTimeStamp(mkInfo), writer, mSeidCache,
                mbSerializeRepId);

            if (mkInfo == null)
                return;

            writer.WriteInt64(mkInfo.Changeset);
            writer.WriteString(mkInfo.Name);
        }

        /// <summary>
        /// Returns null on the sentinel id; otherwise reads changeset then name.
        /// </summary>
        internal Object DeserializeMarkerInfo(PlasticBinaryReader reader)
        {
            MarkerInfo mkInfo = new MarkerInfo();
            DeserializeRepObjectInfo(
                mkInfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (mkInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            mkInfo.Changeset = reader.ReadInt64();
            mkInfo.Name = reader.ReadString();

            return mkInfo;
        }

        /// <summary>
        /// Fills an existing MarkerInfo from a fresh one read off the stream. On the null sentinel
        /// the target is left untouched.
        /// </summary>
        internal void DeserializeMarkerInfoFields(
            MarkerInfo markerInfo, PlasticBinaryReader reader)
        {
            MarkerInfo markerInfoNew = (MarkerInfo)DeserializeMarkerInfo(reader);

            if (markerInfoNew == null)
                return;

            markerInfo.Changeset = markerInfoNew.Changeset;
            markerInfo.Comment = markerInfoNew.Comment;
            markerInfo.GUID = markerInfoNew.GUID;
            markerInfo.Id = markerInfoNew.Id;
            markerInfo.Name = markerInfoNew.Name;
            markerInfo.Owner = markerInfoNew.Owner;
            markerInfo.RepId = markerInfoNew.RepId;
            markerInfo.UtcTimeStamp = markerInfoNew.UtcTimeStamp;
        }

        /// <summary>
        /// A regular child is written as: file revision id, name, directory flag, directory
        /// revision id, Int32 protection. For example, file revision 42 gives 42, its name, false,
        /// the directory revision and the protection. An xlink child writes CHILD_XLINK_ID in the
        /// first slot and a full Xlink record in place of name and flag; both kinds end with the
        /// same two trailing fields.
        /// </summary>
        internal static void SerializeChildItem(
            ChildItem childInfo, PlasticBinaryWriter writer)
        {
            bool bChildXlinkInfo = ChildXlink.IsChildXlinkInfo(childInfo);

            // The sentinel takes the place of the revision id, so the reader can tell the two
            // shapes apart from the first Int64 alone.
            long nFileRevId = bChildXlinkInfo ?
                CHILD_XLINK_ID : childInfo.FileRevisionId;

            writer.WriteInt64(nFileRevId);

            if (bChildXlinkInfo)
            {
                SerializeXlink(
                    ChildXlink.GetXlink(childInfo), writer);
            }
            else
            {
                writer.WriteString(childInfo.Name);
                writer.WriteBool(childInfo.IsDirectory);
            }

            writer.WriteInt64(childInfo.DirectoryRevisionId);
            writer.WriteInt32(childInfo.ItemFSProtection);
        }

        /// <summary>
        /// Branches on the first Int64: CHILD_XLINK_ID means an Xlink record follows, and any other
        /// value is the file revision id of a plain child.
        /// </summary>
        internal static Object DeserializeChildItem(
            PlasticBinaryReader reader)
        {
            ChildItem child;

            long nFileRevisionId = reader.ReadInt64();

            if (nFileRevisionId == CHILD_XLINK_ID)
            {
                Xlink xlink = DeserializeXlink(reader);
                // The directory revision id and protection passed here are replaced below, because
                // both child kinds read those trailing fields after the branch.
                child = new ChildXlink(xlink, -1L, -1);
            }
            else
            {
                child = new ChildItem();
                child.FileRevisionId = nFileRevisionId;
                child.Name = reader.ReadString();
                child.IsDirectory = reader.ReadBoolean();
            }

            // These two fields follow both layouts, so they are read after the if/else and
            // assigned to whichever child was built.
            child.DirectoryRevisionId = reader.ReadInt64();
            child.ItemFSProtection = reader.ReadInt32();

            return child;
        }

        /// <summary>
        /// An attribute record is the header followed by its name.
        /// </summary>
        internal void SerializeAttributeInfo(
            AttributeInfo attInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                attInfo, GetTimeStamp(attInfo), writer, mSeidCache,
                mbSerializeRepId);

            if (attInfo == null)
                return;

            writer.WriteString(attInfo.Name);
        }

        /// <summary>
        /// Returns null on the sentinel id; otherwise reads the name.
        /// </summary>
        internal Object DeserializeAttributeInfo(PlasticBinaryReader reader)
        {
            AttributeInfo attInfo = new AttributeInfo();
            DeserializeRepObjectInfo(
                attInfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (attInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            attInfo.Name = reader.ReadString();

            return attInfo;
        }

        /// <summary>
        /// After the header: two Int64 ids, then the location string.
        /// </summary>
        internal void SerializeReviewCommentInfo(
            ReviewCommentInfo commentInfo, PlasticBinaryWriter writer)
        {
            SerializeRepObjectInfo(
                commentInfo,
                GetTimeStamp(commentInfo),
                writer,
                mSeidCache,
                mbSerializeRepId);

            if (commentInfo == null)
                return;

            writer.WriteInt64(commentInfo.ReviewId);
            writer.WriteInt64(commentInfo.RevisionId);
            writer.WriteString(commentInfo.LocationSpec);
        }

        /// <summary>
        /// Returns null on the sentinel id; otherwise reads the two ids and the location in write
        /// order.
        /// </summary>
        internal Object DeserializeReviewCommentInfo(
            PlasticBinaryReader reader)
        {
            ReviewCommentInfo commentInfo = new ReviewCommentInfo();
            DeserializeRepObjectInfo(
                commentInfo, reader, mbSerializeSeid, mbSerializeRepId);

            if (commentInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            commentInfo.ReviewId = reader.ReadInt64();
            commentInfo.RevisionId = reader.ReadInt64();
            commentInfo.LocationSpec = reader.ReadString();

            return commentInfo;
        }

        /// <summary>
        /// After the header: GUID, the two ids, location, type as a single byte, parent comment id,
        /// changeset id and applied-in changeset id. The modified timestamp ticks are appended only
        /// when serializeUtcModifiedTimestamp is true, so the reader must be given the same flag.
        /// </summary>
        internal void SerializeCodeReviewCommentInfo(
            CodeReviewCommentInfo commentInfo,
            PlasticBinaryWriter writer,
            bool serializeUtcModifiedTimestamp)
        {
            SerializeRepObjectInfo(
                commentInfo,
                GetTimeStamp(commentInfo),
                writer,
                mSeidCache,
                mbSerializeRepId);

            if (commentInfo == null)
                return;

            SerializeGUID(commentInfo.GUID, writer);
            writer.WriteInt64(commentInfo.ReviewId);
            writer.WriteInt64(commentInfo.RevisionId);
            writer.WriteString(commentInfo.LocationSpec);
            // The comment type is narrowed to a byte, so its values must fit in 0..255 to survive
            // the cast back.
            writer.WriteByte((byte)commentInfo.Type);
            writer.WriteInt64(commentInfo.ParentCommentId);
            writer.WriteInt64(commentInfo.ChangesetId);
            writer.WriteInt64(commentInfo.AppliedInChangesetId);

            if (serializeUtcModifiedTimestamp)
                writer.WriteInt64(commentInfo.UtcModifiedTimeStamp.Ticks);
        }

        /// <summary>
        /// deserializeUtcModifiedTimestamp must match the flag used when writing, or the trailing
        /// Int64 is either missed or read from the next record.
        /// </summary>
        internal Object DeserializeCodeReviewCommentInfo(
            PlasticBinaryReader reader,
            bool deserializeUtcModifiedTimestamp)
        {
            CodeReviewCommentInfo commentInfo = new CodeReviewCommentInfo();

            DeserializeRepObjectInfo(
                commentInfo,
                reader,
                mbSerializeSeid,
                mbSerializeRepId);

            if (commentInfo.Id == ID_FOR_NULL_OBJECT)
                return null;

            commentInfo.GUID = DeserializeGUID(reader);
            commentInfo.ReviewId = reader.ReadInt64();
            commentInfo.RevisionId = reader.ReadInt64();
            commentInfo.LocationSpec = reader.ReadString();
            commentInfo.Type = (CodeReviewCommentType)reader.ReadByte();
            commentInfo.ParentCommentId = reader.ReadInt64();
            commentInfo.ChangesetId = reader.ReadInt64();
            commentInfo.AppliedInChangesetId = reader.ReadInt64();

            // When no modified timestamp was written, it defaults to the creation timestamp read
            // in the header.
            commentInfo.UtcModifiedTimeStamp = deserializeUtcModifiedTimestamp ?
                new DateTime(reader.ReadInt64()) : commentInfo.UtcTimeStamp;

            return commentInfo;
        }

        /// <summary>
        /// A null xlink is written as GUID_FOR_NULL_OBJECT alone. As a result, an xlink whose own
        /// GUID equals that value would also be read back as null. The RepSpec must be non-null
        /// because SerializeRepSpec has no null handling.
        /// </summary>
        public static void SerializeXlink(
            Xlink xlink, PlasticBinaryWriter writer)
        {
            if (xlink == null)
            {
                SerializeGUID(GUID_FOR_NULL_OBJECT, writer);
                return;
            }

            SerializeGUID(xlink.GUID, writer);
            writer.WriteBool(xlink.Writable);
            writer.WriteString(xlink.Root);
            writer.WriteString(xlink.Name);
            SerializeGUID(xlink.ChangesetGuid, writer);
            SerializeRepSpec(xlink.RepSpec, writer);
            writer.WriteBool(xlink.RelativeRepository);
            writer.WriteBool(xlink.RelativeServer);

            SerializeExpansionRules(xlink.ExpansionRules, writer);
        }

        /// <summary>
        /// Writes an Int16 count followed by, for each rule, two GUIDs and the user-defined flag. A
        /// null list is written as count -1, so null and empty (count 0) stay distinct. The count
        /// is stored in 16 bits, which limits it to 32767 rules.
        /// </summary>
        private static void SerializeExpansionRules(
            IList<ExpansionRule> expansionRules, PlasticBinaryWriter writer)
        {
            if (expansionRules == null)
            {
                writer.WriteInt16(-1);
                return;
            }

            writer.WriteInt16((short)expansionRules.Count);

            foreach (ExpansionRule expRule in expansionRules)
            {
                SerializeGUID(expRule.Branch, writer);
                SerializeGUID(expRule.TargetBranch, writer);
                writer.WriteBool(expRule.bIsUserDefined);
            }
        }

        /// <summary>
        /// A negative count gives null, zero gives an empty list, and n reads n rules of two GUIDs
        /// and a bool each.
        /// </summary>
        private static IList<ExpansionRule> DeserializeExpansionRules(
            PlasticBinaryReader reader)
        {
            short nCount = reader.ReadInt16();

            if (nCount < 0)
                return null;

            // The count is known up front, so it is used as the list's initial capacity.
            IList<ExpansionRule> expansionRules = new List<ExpansionRule>(nCount);

            for (int i = 0; i < nCount; i++)
            {
                ExpansionRule expRule = new ExpansionRule();
                expRule.Branch = DeserializeGUID(reader);
                expRule.TargetBranch = DeserializeGUID(reader);
                expRule.bIsUserDefined = reader.ReadBoolean();

                expansionRules.Add(expRule);
            }

            return expansionRules;
        }

        /// <summary>
        /// A null difference writes nothing at all, not even the status byte, so whether one is
        /// present must be recorded by the caller, as SerializeMergeConflictBase does for DstDiff.
        /// Otherwise the status byte comes first and the concrete type picks the body. Any type
        /// other than DiffMoved or DiffXlinkChanged is cast to DiffChanged.
        /// </summary>
        internal void SerializeDifference(
            Difference diff,
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            if (diff == null)
                return;

            // The status byte also carries whether the difference is an xlink change; see
            // GetStatusToSerialize.
            writer.WriteByte(GetStatusToSerialize(diff));

            if (diff is DiffMoved)
            {
                SerializeDiffMoved(
                    (DiffMoved)diff, includeRevInfoGuids,
                    hashInfoSerializationOptions, writer);
            }
            else if (diff is DiffXlinkChanged)
            {
                SerializeDiffXlinkChanged(
                    (DiffXlinkChanged)diff, writer);
            }
            else
            {
                SerializeDiffChanged(
                    (DiffChanged)diff, includeRevInfoGuids,
                    hashInfoSerializationOptions, writer);
            }
        }

        /// <summary>
        /// Layout: revision, protection, path, parent item id, base revision, base protection.
        /// DeserializeDiffChanged reads the same order.
        /// </summary>
        void SerializeDiffChanged(
            DiffChanged diff,
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeRevisionInfo(
                diff.RevInfo, includeRevInfoGuids,
                hashInfoSerializationOptions, writer);

            writer.WriteInt32(diff.ItemFSProtection);

            writer.WriteString(diff.Path);
            writer.WriteInt64(diff.ParentItemId);

            SerializeRevisionInfo(
                diff.Base, includeRevInfoGuids, 
                hashInfoSerializationOptions, writer);

            writer.WriteInt32(diff.BaseItemFSProtection);
        }

        /// <summary>
        /// Unlike the changed layout, both revisions come first, then a single protection, then
        /// source path and parent followed by destination path and parent.
        /// </summary>
        void SerializeDiffMoved(
            DiffMoved diff,
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeRevisionInfo(
                diff.SrcRevInfo, includeRevInfoGuids,
                hashInfoSerializationOptions, writer);

            SerializeRevisionInfo(
                diff.DstRevInfo, includeRevInfoGuids,
                hashInfoSerializationOptions, writer);

            writer.WriteInt32(diff.ItemFSProtection);

            writer.WriteString(diff.SrcPath);
            writer.WriteInt64(diff.SrcParentItemId);
            writer.WriteString(diff.DstPath);
            writer.WriteInt64(diff.DstParentItemId);
        }

        /// <summary>
        /// Same shape as the changed layout, with Xlink records in place of the two revisions.
        /// </summary>
        void SerializeDiffXlinkChanged(
            DiffXlinkChanged diff,
            PlasticBinaryWriter writer)
        {
            SerializeXlink(diff.Xlink, writer);

            writer.WriteInt32(diff.ItemFSProtection);

            writer.WriteString(diff.Path);
            writer.WriteInt64(diff.ParentItemId);

            SerializeXlink(diff.BaseXlink, writer);

            writer.WriteInt32(diff.BaseItemFSProtection);
        }

        /// <summary>
        /// A non-xlink status is written as its own enum value. An xlink difference's Added,
        /// Deleted or Changed status is remapped to the 201–203 codes of DiffSerializedNodeStatus,
        /// and any other xlink status throws. GetSerializedStatus separates the two by whether the
        /// byte is a defined DiffNodeStatus value, so these codes must stay outside that enum's
        /// values.
        /// </summary>
        byte GetStatusToSerialize(Difference diff)
        {
            if (!(diff is DiffXlinkChanged))
                return (byte)diff.Status;

            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    return (byte)DiffSerializedNodeStatus.AddedXlink;
                case Difference.DiffNodeStatus.Deleted:
                    return (byte)DiffSerializedNodeStatus.DeletedXlink;
                case Difference.DiffNodeStatus.Changed:
                    return (byte)DiffSerializedNodeStatus.ChangedXlink;
            }

            throw new NotImplementedException(
                string.Format(
                    "The status {0} is not supported for xlinks",
                    diff.Status.ToString()));
        }

        /// <summary>
        /// Reads the status byte and dispatches on it. Any exception while reading or mapping that
        /// byte makes this return null with nothing else read. A Moved status is checked first and
        /// always uses the moved layout; otherwise the xlink flag chooses between the xlink and
        /// changed layouts.
        /// </summary>
        internal Object DeserializeDifference(
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            bool bXlink;
            Difference.DiffNodeStatus status;

            try
            {
                status = GetSerializedStatus(reader.ReadByte(), out bXlink);
            }
            catch
            {
                return null;
            }

            if (status == Difference.DiffNodeStatus.Moved)
            {
                return DeserializeDiffMoved(
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    reader);
            }

            if (bXlink)
                return DeserializeDiffXlinkChanged(reader, status);

            return DeserializeDiffChanged(
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                status,
                reader);
        }

        /// <summary>
        /// Reads the changed layout in the order SerializeDiffChanged wrote it. Either revision may
        /// come back null if its header carried the sentinel id.
        /// </summary>
        Object DeserializeDiffChanged(
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            Difference.DiffNodeStatus status,
            PlasticBinaryReader reader)
        {
            RevisionInfo revInfo = DeserializeRevisionInfo(
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                reader);
            int nItemFSProtection = reader.ReadInt32();

            string sPath = reader.ReadString();
            long nParentItemId = reader.ReadInt64();

            RevisionInfo revInfoBase = DeserializeRevisionInfo(
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                reader);
            int nItemFSProtectionBase = reader.ReadInt32();

            return new DiffChanged(
                revInfo, nItemFSProtection, sPath, nParentItemId,
                status, revInfoBase, nItemFSProtectionBase);
        }

        /// <summary>
        /// Reads the two Xlink records with their protections, path and parent; either xlink is
        /// null when its GUID is the null marker.
        /// </summary>
        object DeserializeDiffXlinkChanged(
            PlasticBinaryReader reader,
            Difference.DiffNodeStatus status)
        {
            Xlink xlink = DeserializeXlink(reader);
            int nItemFSProtection = reader.ReadInt32();

            string sPath = reader.ReadString();
            long nParentItemId = reader.ReadInt64();

            Xlink xlinkBase = DeserializeXlink(reader);
            int nItemFSProtectionBase = reader.ReadInt32();

            return new DiffXlinkChanged(
                xlink, nItemFSProtection, sPath, nParentItemId,
                status, xlinkBase, nItemFSProtectionBase);
        }

        /// <summary>
        /// The first revision read is the source and the second the destination, matching
        /// SerializeDiffMoved, and they are passed to DiffMoved in that order.
        /// </summary>
        object DeserializeDiffMoved(
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            RevisionInfo revInfo = DeserializeRevisionInfo(
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                reader);
            RevisionInfo revInfoBase = DeserializeRevisionInfo(
                includeRevInfoGuids,
                hashInfoSerializationOptions,
                reader);
            int nItemFSProtection = reader.ReadInt32();

            string sSrcPath = reader.ReadString();
            long nSrcParentItemId = reader.ReadInt64();
            string sDstPath = reader.ReadString();
            long nDstParentItemId = reader.ReadInt64();

            return new DiffMoved(
                revInfo, revInfoBase, nItemFSProtection,
                sSrcPath, nSrcParentItemId, sDstPath, nDstParentItemId);
        }

        /// <summary>
        /// A byte that is a defined DiffNodeStatus value is returned as is, with bXlink false. Any
        /// other byte is read as an xlink code and mapped back. For example, if 202 is not a
        /// DiffNodeStatus value, it maps to Deleted with bXlink true. Unknown bytes throw, which
        /// DeserializeDifference turns into a null result.
        /// </summary>
        Difference.DiffNodeStatus GetSerializedStatus(
            byte bstatus,
            out bool bXlink)
        {
            bool bIsDefined = Enum.IsDefined(typeof(Difference.DiffNodeStatus), bstatus);

            if (bIsDefined)
            {
                bXlink = false;
                return (Difference.DiffNodeStatus)bstatus;
            }

            DiffSerializedNodeStatus enumStatus = (DiffSerializedNodeStatus)bstatus;
            bXlink = true;

            switch (enumStatus)
            {
                case DiffSerializedNodeStatus.ChangedXlink:
                    return Difference.DiffNodeStatus.Changed;
                case DiffSerializedNodeStatus.AddedXlink:
                    return Difference.DiffNodeStatus.Added;
                case DiffSerializedNodeStatus.DeletedXlink:
                    return Difference.DiffNodeStatus.Deleted;
            }
            throw new NotImplementedException(
                string.Format(
                    "The status {0} is not supported for xlinks",
                    enumStatus.ToString()));
        }

        /// <summary>
        /// The newest layout always includes revision GUIDs and uses the binary hash encoding. Data
        /// written here must be read with DeserializeMergeConflictLatestFormat.
        /// </summary>
        internal void SerializeMergeConflictLatestFormat(MergeConflict conflict, PlasticBinaryWriter writer)
        {
            SerializeMergeConflict(
                conflict, true,
                SerializeHashInfo.Options.UseBinary, writer);
        }

        /// <summary>
        /// Writes a type byte from MergeConflictBuilder and then the body for the concrete class.
        /// IntermediateFileConflict is tested before FileConflict, and RenameResolutionConflict
        /// before DirectoryConflict, because each is passed on as the latter type and would
        /// otherwise match the broader branch. Any other conflict is cast to DirectoryConflict. A
        /// null conflict writes nothing.
        /// </summary>
        internal void SerializeMergeConflict(
            MergeConflict conflict,
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            if (conflict == null)
                return;

            writer.WriteByte(
                MergeConflictBuilder.GetTypeToSerialize(conflict));

            if (conflict is IntermediateFileConflict)
            {
                SerializeIntermediateFileConflict(
                    (IntermediateFileConflict)conflict,
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    writer);
            }
            else if (conflict is FileConflict)
            {
                SerializeFileConflict(
                    (FileConflict)conflict,
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    writer);
            }
            else if (conflict is RenameResolutionConflict)
            {
                SerializeRenameResolutionConflict(
                    (RenameResolutionConflict)conflict,
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    writer);
            }
            else
            {
                SerializeDirectoryConflict(
                    (DirectoryConflict)conflict,
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    writer);
            }
        }

        /// <summary>
        /// Writes the file-conflict body, then a bool and, when true, the result revision.
        /// </summary>
        void SerializeIntermediateFileConflict(
            IntermediateFileConflict conflict,
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeFileConflict(
                conflict, includeRevInfoGuids,
                hashInfoSerializationOptions, writer);

            bool bHasResultRevision = conflict.ResultRevision != null;
            writer.WriteBool(bHasResultRevision);

            if (!bHasResultRevision)
                return;

            SerializeRevisionInfo(
                conflict.ResultRevision, includeRevInfoGuids,
                hashInfoSerializationOptions, writer);
        }

        /// <summary>
        /// Writes the shared base, then a bool and, when true, the composed conflict. The composed
        /// conflict goes through SerializeMergeConflict, so it carries its own type byte and can
        /// nest further.
        /// </summary>
        void SerializeFileConflict(
            FileConflict conflict,
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeMergeConflictBase(
                conflict, includeRevInfoGuids, hashInfoSerializationOptions,
                writer);

            bool bHasComposedConflict = conflict.Composed != null;
            writer.WriteBool(bHasComposedConflict);

            if (!bHasComposedConflict)
                return;

            SerializeMergeConflict(
                conflict.Composed, includeRevInfoGuids,
                hashInfoSerializationOptions, writer);
        }

        /// <summary>
        /// Writes the directory-conflict body, then a bool and, when true, the destination rename
        /// as a full difference.
        /// </summary>
        void SerializeRenameResolutionConflict(
            RenameResolutionConflict conflict,
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeDirectoryConflict(
                conflict, includeRevInfoGuids, 
                hashInfoSerializationOptions, writer);

            bool bHasDstRenameToApply = conflict.DestinationRenameToApply != null;
            writer.WriteBool(bHasDstRenameToApply);

            if (!bHasDstRenameToApply)
                return;

            SerializeDifference(
                conflict.DestinationRenameToApply, includeRevInfoGuids, 
                hashInfoSerializationOptions, writer);
        }

        /// <summary>
        /// Only three flags follow the base; the operations themselves are not written.
        /// DeserializeDirectoryConflict rebuilds OpToApply from SrcDiff and OpToUndo from DstDiff
        /// when their flags are set.
        /// </summary>
        void SerializeDirectoryConflict(
            DirectoryConflict conflict,
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            bool bHasOpToApply = conflict.OpToApply != null;
            bool bHasOpToUndo = conflict.OpToUndo != null;

            SerializeMergeConflictBase(
                conflict, includeRevInfoGuids, hashInfoSerializationOptions,
                writer);

            writer.WriteBool(bHasOpToApply);
            writer.WriteBool(bHasOpToUndo);
            writer.WriteBool(conflict.IsResolved());
        }

        /// <summary>
        /// SrcDiff is written directly with no presence flag, while DstDiff is preceded by a bool,
        /// because a null DstDiff would otherwise leave no trace on the stream.
        /// </summary>
        void SerializeMergeConflictBase(
            MergeConflict conflict,
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            SerializeDifference(
                conflict.SrcDiff, includeRevInfoGuids, 
                hashInfoSerializationOptions, writer);

            bool bHasDstDiff = conflict.DstDiff != null;
            writer.WriteBool(bHasDstDiff);

            if (!bHasDstDiff)
                return;

            SerializeDifference(
                conflict.DstDiff, includeRevInfoGuids, 
                hashInfoSerializationOptions, writer);
        }

        /// <summary>
        /// Counterpart of SerializeMergeConflictLatestFormat, with the same fixed GUID and hash
        /// settings.
        /// </summary>
        internal MergeConflict DeserializeMergeConflictLatestFormat(PlasticBinaryReader reader)
        {
            return DeserializeMergeConflict(
                    true,
                    SerializeHashInfo.Options.UseBinary, reader);
        }

        /// <summary>
        /// Reads the type byte and the base diffs first, because MergeConflictBuilder needs both
        /// diffs to construct the conflict. Then it reads the type-specific tail. The subtype tests
        /// run in the same order as in SerializeMergeConflict so that each conflict reads exactly
        /// the fields its writer produced.
        /// </summary>
        internal MergeConflict DeserializeMergeConflict(
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            byte bType = reader.ReadByte();

            Difference srcDiff = (Difference)DeserializeDifference(
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    reader);
            Difference dstDiff = null;

            bool bHasDstDiff = reader.ReadBoolean();

            if (bHasDstDiff)
            {
                dstDiff = (Difference)DeserializeDifference(
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    reader);
            }

            MergeConflict conflict;

            // An unknown type byte, or a diff whose class does not match the conflict type's
            // casts, throws inside the builder; here that becomes a null result.
            try
            {
                conflict = MergeConflictBuilder.GetMergeConflictFromSerializedType(
                    bType, srcDiff, dstDiff);
            }
            catch
            {
                return null;
            }

            if (conflict is IntermediateFileConflict)
            {
                DeserializeIntermediateFileConflict(
                    (IntermediateFileConflict)conflict,
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    reader);

                return conflict;
            }

            if (conflict is FileConflict)
            {
                DeserializeFileConflict(
                    (FileConflict)conflict,
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    reader);

                return conflict;
            }

            if (conflict is RenameResolutionConflict)
            {
                DeserializeRenameResolutionConflict(
                    (RenameResolutionConflict)conflict,
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    reader);

                return conflict;
            }

            // A plain directory conflict only carries flags, so it needs neither the GUID flag nor
            // the hash options.
            DeserializeDirectoryConflict(
                    (DirectoryConflict)conflict,
                    reader);

            return conflict;
        }

        /// <summary>
        /// Reads the file-conflict tail, then the optional result revision behind its bool.
        /// </summary>
        void DeserializeIntermediateFileConflict(
            IntermediateFileConflict conflict,
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            DeserializeFileConflict(
                conflict, includeRevInfoGuids,
                hashInfoSerializationOptions, reader);

            bool bHasResultRevision = reader.ReadBoolean();

            if (!bHasResultRevision)
                return;

            conflict.SetResultRevision(
                DeserializeRevisionInfo(
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    reader));
        }

        /// <summary>
        /// A composed conflict must come back as a FileConflict. Anything else, including null when
        /// its own builder step failed, raises CmException.
        /// </summary>
        void DeserializeFileConflict(
            FileConflict conflict,
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            bool bHasComposedConflict = reader.ReadBoolean();

            if (!bHasComposedConflict)
                return;

            MergeConflict composed = DeserializeMergeConflict(
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    reader);

            if (!(composed is FileConflict))
            {
                throw new CmException(
                    string.Format(
                        "The merge conflict composed type {0} is not supported.",
                        conflict.GetType()));
            }

            conflict.SetComposedConflict((FileConflict)composed);
        }

        /// <summary>
        /// Reads the directory flags first, then the optional destination rename. The rename is
        /// cast to DiffMoved, and a null from DeserializeDifference passes that cast as null.
        /// </summary>
        void DeserializeRenameResolutionConflict(
            RenameResolutionConflict conflict,
            bool includeRevInfoGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            DeserializeDirectoryConflict(
                conflict, reader);

            bool bHasDstRenameToApply = reader.ReadBoolean();

            if (!bHasDstRenameToApply)
                return;

            conflict.DestinationRenameToApply =
                (DiffMoved)DeserializeDifference(
                    includeRevInfoGuids,
                    hashInfoSerializationOptions,
                    reader);
        }

        /// <summary>
        /// Reads the three bools in the order SerializeDirectoryConflict wrote them. It relies on
        /// SrcDiff and DstDiff of the conflict built from the diffs already read in
        /// DeserializeMergeConflict.
        /// </summary>
        void DeserializeDirectoryConflict(
            DirectoryConflict conflict,
            PlasticBinaryReader reader)
        {
            bool bHasOpToApply = reader.ReadBoolean();
            if (bHasOpToApply)
                conflict.OpToApply = conflict.SrcDiff;

            bool bHasOpToUndo = reader.ReadBoolean();
            if (bHasOpToUndo)
                conflict.OpToUndo = conflict.DstDiff;

            conflict.SetIsResolved(reader.ReadBoolean());
        }

        /// <summary>
        /// Maps each merge conflict class to a one-byte code and back; the two methods must cover
        /// the same set of types.
        /// </summary>
        static class MergeConflictBuilder
        {
           /// <summary>
           /// These byte values are the stored type codes, so changing one makes earlier data
           /// deserialize as a different conflict or fail.
           /// </summary>
           enum MergeConflictSerializedType : byte
            {
                IntermediateFileConflict = 201,
                FileConflict = 202,
                EvilTwinConflict = 203,
                AddMoveConflict = 204,
                WritableXlinkConflict = 205,
                ReadonlyXlinkConflict = 206,
                DivergentMoveConflict = 207,
                CycleMoveConflict = 208,
                ChangeDeleteConflict = 209,
                LoadedTwiceConflict = 210,
                MoveSourceDeleteConflict = 211,
                MoveDeleteConflict = 212,
            }

            /// <summary>
            /// IntermediateFileConflict is tested before FileConflict because it is also a
            /// FileConflict and would otherwise get code 202. An unlisted conflict class throws
            /// CmException.
            /// </summary>
            internal static byte GetTypeToSerialize(MergeConflict conflict)
            {
                if (conflict is IntermediateFileConflict)
                    return (byte)MergeConflictSerializedType.IntermediateFileConflict;

                if (conflict is FileConflict)
                    return (byte)MergeConflictSerializedType.FileConflict;

                if (conflict is EvilTwinConflict)
                    return (byte)MergeConflictSerializedType.EvilTwinConflict;

                if (conflict is AddMoveConflict)
                    return (byte)MergeConflictSerializedType.AddMoveConflict;

                if (conflict is WritableXlinkConflict)
                    return (byte)MergeConflictSerializedType.WritableXlinkConflict;

                if (conflict is ReadonlyXlinkConflict)
                    return (byte)MergeConflictSerializedType.ReadonlyXlinkConflict;

                if (conflict is DivergentMoveConflict)
                    return (byte)MergeConflictSerializedType.DivergentMoveConflict;

                if (conflict is CycleMoveConflict)
                    return (byte)MergeConflictSerializedType.CycleMoveConflict;

                if (conflict is ChangeDeleteConflict)
                    return (byte)MergeConflictSerializedType.ChangeDeleteConflict;

                if (conflict is LoadedTwiceConflict)
                    return (byte)MergeConflictSerializedType.LoadedTwiceConflict;

                if (conflict is MoveSourceDeleteConflict)
                    return (byte)MergeConflictSerializedType.MoveSourceDeleteConflict;

                if (conflict is MoveDeleteConflict)
                    return (byte)MergeConflictSerializedType.MoveDeleteConflict;

                throw new CmException(
                    string.Format(
                        "The merge conflict type {0} is not supported for serialization",
                        conflict.GetType()));
            }

            /// <summary>
            /// The casts require the diff classes expected by each conflict type. For example, code
            /// 207 needs two DiffMoved instances. A mismatch throws InvalidCastException, while a
            /// null diff passes the cast and reaches the constructor as null.
            /// </summary>
            internal static MergeConflict GetMergeConflictFromSerializedType(
                byte bType, Difference srcDiff, Difference dstDiff)
            {
                switch ((MergeConflictSerializedType)bType)
                {
                    case MergeConflictSerializedType.IntermediateFileConflict:
                        return new IntermediateFileConflict(
                            (DiffChanged)srcDiff, (DiffChanged)dstDiff);
                    case MergeConflictSerializedType.FileConflict:
                        return new FileConflict(
                            (DiffChanged)srcDiff, (DiffChanged)dstDiff);
                    case MergeConflictSerializedType.EvilTwinConflict:
                        return new EvilTwinConflict(srcDiff, dstDiff);
                    case MergeConflictSerializedType.AddMoveConflict:
                        return new AddMoveConflict(srcDiff, dstDiff);
                    case MergeConflictSerializedType.WritableXlinkConflict:
                        return new WritableXlinkConflict(
                            (DiffXlinkChanged)srcDiff, (DiffXlinkChanged)dstDiff);
                    case MergeConflictSerializedType.ReadonlyXlinkConflict:
                        return new ReadonlyXlinkConflict(
                            (DiffXlinkChanged)srcDiff, (DiffXlinkChanged)dstDiff);
                    case MergeConflictSerializedType.DivergentMoveConflict:
                        return new DivergentMoveConflict(
                            (DiffMoved)srcDiff, (DiffMoved)dstDiff);
                    case MergeConflictSerializedType.CycleMoveConflict:
                        return new CycleMoveConflict(
                            (DiffMoved)srcDiff, (DiffMoved)dstDiff);
                    case MergeConflictSerializedType.ChangeDeleteConflict:
                        return new ChangeDeleteConflict(
                            (DiffChanged)srcDiff, (DiffChanged)dstDiff);
                    case MergeConflictSerializedType.LoadedTwiceConflict:
                        return new LoadedTwiceConflict(
                            (DiffChanged)srcDiff, (DiffChanged)dstDiff);
                    case MergeConflictSerializedType.MoveSourceDeleteConflict:
                        return new MoveSourceDeleteConflict(srcDiff, dstDiff);
                    case MergeConflictSerializedType.MoveDeleteConflict:
                        return new MoveDeleteConflict(srcDiff, dstDiff);
                }

                throw new CmException(
                    string.Format(
                        "The merge conflict type {0} is not supported for serialization",
                        bType.ToString()));
            }
        }

        /// <summary>
        /// Status bytes written only for xlink differences; see GetStatusToSerialize and
        /// GetSerializedStatus.
        /// </summary>
        enum DiffSerializedNodeStatus : byte
        {
            AddedXlink = 201,
            DeletedXlink = 202,
            ChangedXlink = 203
        }

        /// <summary>
        /// Written in place of the Int64 id for a null object; every header reader compares against
        /// it.
        /// </summary>
        internal const Int64 ID_FOR_NULL_OBJECT = -5;
        internal const Int64 ID_FOR_NONNULL_OBJECT = -7;
        /// <summary>
        /// Written in place of an Xlink's GUID to mark a null xlink.
        /// </summary>
        static readonly Guid GUID_FOR_NULL_OBJECT = Guid.Empty;
        /// <summary>
        /// When true, every header carries the RepId pair; otherwise readers set RepId.Invalid.
        /// </summary>
        readonly bool mbSerializeRepId;
        /// <summary>
        /// Passed to DeserializeRepObjectInfo to decide whether an Int16 owner index follows the
        /// comment.
        /// </summary>
        readonly bool mbSerializeSeid;
        /// <summary>
        /// Shared SEID-to-index map handed to SerializeSeids; null means headers carry no owner
        /// field.
        /// </summary>
        readonly Dictionary<SEID, short> mSeidCache;

        /// <summary>
        /// Written in place of a child's file revision id to mark an xlink child; a plain child
        /// whose id equals this value would be read as an xlink.
        /// </summary>
        const Int64 CHILD_XLINK_ID = -123; 
    }
}
