/*
 * Serializes one RevisionInfo to a binary stream and reads it back. There are two layouts: a wide
 * one with 64-bit ids, a placeholder string and a checked-out flag, and a compact V10 one with
 * 32-bit ids, a binary hash and a trailing GUID. Each reader consumes fields in exactly the order
 * its writer emits them, so a change on one side must be made on the other. Owners are not stored
 * inline but as an Int16 index into a SEID list that the caller writes beforehand. Readers can
 * look up and fill a per-repository cache so that one revision id maps to one shared object.
 */
using System;
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.CM.WorkspaceServer
{
    public static class RevisionInfoDataStore
    {
        /// <summary>
        /// Writes the wide layout; bWriteRepositoryModules picks between the single Int64
        /// repository id and the two-part UInt32 form in WriteRepId.
        /// </summary>
        public static void WriteRevisionInfoV8AndPrevious(
            PlasticBinaryWriter writer,
            RevisionInfo revInfo,
            IList seids,
            bool bWriteRepositoryModules)
        {
            writer.WriteInt64(revInfo.Id);
            WriteRepId(writer, revInfo.RepId, bWriteRepositoryModules);
            writer.WriteInt64(revInfo.ItemId);
            writer.WriteInt64(revInfo.BranchId);
            writer.WriteInt64(revInfo.Changeset);
            // Kept for layout only: ReadRevisionInfoV8AndPrevious reads this flag and discards it,
            // so removing it would shift every following field.
            writer.WriteBool(revInfo.CheckedOut);
            writer.WriteInt64(revInfo.ParentId);
            // Placeholder slot; the reader reads this string and drops it, but it must stay so
            // later fields line up.
            writer.WriteString(string.Empty);
            // The hash encoding option must match the one the reader passes; this layout uses
            // None, V10 uses UseBinary.
            SerializeHashInfo.Serialize(revInfo.Hash, SerializeHashInfo.Options.None, writer);
            writer.WriteInt64(revInfo.Size);
            writer.WriteInt16((short)revInfo.Type);
            // Stored as raw ticks; the reader rebuilds the DateTime from the tick count alone, so
            // the DateTime Kind is not carried over.
            writer.WriteInt64(revInfo.UtcTimeStamp.Ticks);
            // Owner is stored as its index in the table written before the tree; a missing owner
            // gives -1.
            writer.WriteInt16((short)seids.IndexOf(revInfo.Owner));
        }
        
        /// <summary>
        /// Compact layout: ids are cast to Int32, the checked-out flag and placeholder string are
        /// left out, the repository id always uses the two-part form, and the GUID is appended
        /// last.
        /// </summary>
        public static void WriteRevisionInfoV10(
            PlasticBinaryWriter writer,
            RevisionInfo revInfo,
            IList seids)
        {
            writer.WriteInt32((int)revInfo.Id);
            WriteRepId(writer, revInfo.RepId, true);
            writer.WriteInt32((int)revInfo.ItemId);
            writer.WriteInt32((int)revInfo.BranchId);
            writer.WriteInt32((int)revInfo.Changeset);
            writer.WriteInt32((int)revInfo.ParentId);
            SerializeHashInfo.Serialize(
                revInfo.Hash, SerializeHashInfo.Options.UseBinary, writer);
            writer.WriteInt64(revInfo.Size);
            writer.WriteInt16((short)revInfo.Type);
            writer.WriteInt64(revInfo.UtcTimeStamp.Ticks);
            writer.WriteInt16((short)seids.IndexOf(revInfo.Owner));
            SerializedObjectManager.SerializeGUID(revInfo.GUID, writer);
        }

        /// <summary>
        /// Every field is read before the cache is consulted, so even on a cache hit the stream
        /// ends up positioned at the next record.
        /// </summary>
        public static RevisionInfo ReadRevisionInfoV8AndPrevious(
            PlasticBinaryReader reader,
            IWorkspaceRevisionInfoCache cache,
            RepositorySpec repSpec,
            IList seids,
            bool bReadRepositoryModules)
        {
            long id = reader.ReadInt64();
            RepId repId = ReadRepId(reader, bReadRepositoryModules);
            long itemId = reader.ReadInt64();
            long branchId = reader.ReadInt64();
            long changeset = reader.ReadInt64();
            reader.ReadBoolean();
            long parentId = reader.ReadInt64();
            reader.ReadString();
            HashInfo hash = SerializeHashInfo.Deserialize(
                SerializeHashInfo.Options.None, reader);
            long size = reader.ReadInt64();
            EnumRevisionType type = (EnumRevisionType)reader.ReadInt16();
            long timeStamp = reader.ReadInt64();
            short seidIndex = reader.ReadInt16();

            RevisionInfo result;

            // Revisions with id -1 are neither looked up nor added to the cache, so each such
            // record yields its own object.
            bool bIsNotAddedRevision = id == -1;

            // The cache is used only when both cache and repSpec are supplied; with either one
            // null, a new object is built on every call.
            if (cache != null
                && repSpec != null
                && !bIsNotAddedRevision
                && cache.TryGet(repSpec, id, out result))
            {
                return result;
            }

            result = new RevisionInfo();
            result.Id = id;
            result.RepId = repId;
            result.ItemId = itemId;
            result.BranchId = branchId;
            result.Changeset = changeset;
            result.ParentId = parentId;
            result.Hash = hash;
            result.Size = size;
            result.Type = type;
            result.UtcTimeStamp = new DateTime(timeStamp);
            // The writer stores a missing owner as -1.
            result.Owner = seidIndex < 0 ? null : seids[seidIndex] as SEID;

            // Add's return value replaces result, so the caller gets whichever instance the cache
            // holds for this id.
            if (cache != null
                && repSpec != null
                && !bIsNotAddedRevision)
                result = cache.Add(repSpec, result);

            return result;
        }

        /// <summary>
        /// Mirror of WriteRevisionInfoV10: Int32 ids are widened back to long, no checked-out flag
        /// or placeholder string is read, and the GUID is read last. The cache rules are the same
        /// as in the V8 reader.
        /// </summary>
        public static RevisionInfo ReadRevisionInfoV10(
            PlasticBinaryReader reader,
            IWorkspaceRevisionInfoCache cache,
            RepositorySpec repSpec,
            IList seids)
        {
            long id = reader.ReadInt32();
            RepId repId = ReadRepId(reader, true);
            long itemId = reader.ReadInt32();
            long branchId = reader.ReadInt32();
            long changeset = reader.ReadInt32();
            long parentId = reader.ReadInt32();

            HashInfo hash = SerializeHashInfo.Deserialize(
                SerializeHashInfo.Options.UseBinary, reader);

            long size = reader.ReadInt64();
            EnumRevisionType type = (EnumRevisionType)reader.ReadInt16();
            long timeStamp = reader.ReadInt64();
            short seidIndex = reader.ReadInt16();
            Guid guid = SerializedObjectManager.DeserializeGUID(reader);

            RevisionInfo result;

            bool bIsNotAddedRevision = id == -1;

            if (!bIsNotAddedRevision
                && cache != null
                && repSpec != null
                && cache.TryGet(repSpec, id, out result))
            {
                return result;
            }

            result = new RevisionInfo();
            result.Id = id;
            result.RepId = repId;
            result.ItemId = itemId;
            result.BranchId = branchId;
            result.Changeset = changeset;
            result.ParentId = parentId;
            result.Hash = hash;
            result.Size = size;
            result.Type = type;
            result.UtcTimeStamp = new DateTime(timeStamp);
            result.Owner = seids[seidIndex] as SEID;
            result.GUID = guid;

            if (cache != null
                && repSpec != null
                && !bIsNotAddedRevision)
                result = cache.Add(repSpec, result);

            return result;
        }

        /// <summary>
        /// Without modules, the id is an Int64 and the uint cast keeps only its low 32 bits; for
        /// example, a stored 5 reads back as RepId 5. With modules, it is two UInt32 values, id
        /// then module id, in the order WriteRepId writes them.
        /// </summary>
        static RepId ReadRepId(PlasticBinaryReader reader, bool bReadRepositoryModules)
        {
            if (!bReadRepositoryModules)
                return new RepId((uint)reader.ReadInt64());

            return new RepId(
                reader.ReadUInt32(),
                reader.ReadUInt32());
        }

        static void WriteRepId(
            PlasticBinaryWriter writer,
            RepId repId,
            bool bWriteRepositoryModules)
        {
            if (!bWriteRepositoryModules)
            {
                writer.WriteInt64(repId.Id);
                return;
            }

            writer.WriteUInt32(repId.Id);
            writer.WriteUInt32(repId.DeprecatedModuleId);
        }
    }
}
