/*
 * Writes and reads a merge source as a fixed sequence: four 64-bit ids, the merge options,
 * repository info, then three optional sections each preceded by a presence flag, and finally, if
 * requested, the cloaked info. The LatestFormat methods turn all options on, while the general
 * methods let callers match older layouts. A stream must therefore be read with the same
 * includeCloakedInfo, includeRevGuids and hash options it was written with, or later fields are
 * misread.
 */
namespace Codice.CM.Common.Serialization
{
    using System;
    using System.Collections.Generic;
    // WARNING!!!!
    // IMPORTANT WARNING!!!!
    // Beware that all these methods can be used by other binaries using different
    // versions of the PlasticBinaryReader/PlasticBinaryWriter.
    // So, be extremely careful when modifying these methods, and consider:
    //  - What impact is going to have in the binaries of the previous version.
    //  - How to keep the backwards compatibility.
    //  - What impact is going to have in the binaries of the next (or previous) minor version.
    //  - How to keep the compatibility with binaries of the next minor version.
    //  - What impact is going to have in the binaries of the next major version.
    //  - How to keep the compatibility with binaries of the next major version.
    internal static class SerializeMergeSource
    {
        internal static void SerializeLatestFormat(MergeSource mergeSource, PlasticBinaryWriter writer)
        {
            Serialize(
                mergeSource,
                true, //includeCloakedInfo
                true, //includeRevGuids
                SerializeHashInfo.Options.UseBinary,
                writer);
        }

        internal static void Serialize(
            MergeSource mergeSource,
            bool includeCloakedInfo,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryWriter writer)
        {
            writer.WriteInt64(mergeSource.ancestorCsetId);
            writer.WriteInt64(mergeSource.srcCsetId);
            writer.WriteInt64(mergeSource.dstCsetId);
            writer.WriteInt64(mergeSource.dstBrId);

            // Merge options are stored as an unsigned 32-bit value and cast back to MergeOptions
            // on read, so flag values must fit in 32 bits.
            writer.WriteUInt32((uint)mergeSource.mergeOptions);

            SerializedObjectManager.SerializeClientSideRepositoryInfo(mergeSource.repInfo, writer);

            // Each optional member is written as a bool, followed by its data only when true.
            // Deserialize reads the bool first and leaves the member null when it is false.
            writer.WriteBool(mergeSource.pendingMergeLinks != null);
            if (mergeSource.pendingMergeLinks != null)
                mergeSource.pendingMergeLinks.Serialize(writer);

            writer.WriteBool(mergeSource.PreviousSolvedConflicts != null);
            if (mergeSource.PreviousSolvedConflicts != null)
            {
                SerializeMergeResult.SerializeMergeConflictArray(
                    mergeSource.PreviousSolvedConflicts,
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    writer);
            }

            writer.WriteBool(mergeSource.wkChanges != null);
            if (mergeSource.wkChanges != null)
            {
                // The change tree is written using the repository id from repInfo. The reader
                // builds its serializer with RepId.Invalid and no data, and takes the nodes from
                // the stream.
                SerializedTreeChangedNode treeNodeSerializator = new SerializedTreeChangedNode(
                    mergeSource.repInfo.Id, mergeSource.wkChanges, false,
                    includeRevGuids, hashInfoSerializationOptions);
                treeNodeSerializator.Serialize(writer);
            }

            // Without cloaked info nothing follows the working changes, not even the presence
            // flag, so readers must pass the same setting.
            if (!includeCloakedInfo)
                return;

            writer.WriteBool(mergeSource.CloakedInfo != null);
            if (mergeSource.CloakedInfo == null)
                return;

            SerializeMergeCloakedInfo(
                mergeSource.CloakedInfo, writer);
        }

        /// <summary>
        /// Must pair with SerializeLatestFormat, since it expects the stream to carry cloaked info,
        /// revision GUIDs and binary hashes.
        /// </summary>
        internal static MergeSource DeserializeLatestFormat(PlasticBinaryReader reader)
        {
            return Deserialize(
                true, //includeCloakedInfo
                true, //includeRevGuids
                SerializeHashInfo.Options.UseBinary,
                reader);
        }

        internal static MergeSource Deserialize(
            bool inclueCloakedInfo,
            bool includeRevGuids,
            SerializeHashInfo.Options hashInfoSerializationOptions,
            PlasticBinaryReader reader)
        {
            MergeSource mergeSource = new MergeSource();

            mergeSource.ancestorCsetId = reader.ReadInt64();
            mergeSource.srcCsetId = reader.ReadInt64();
            mergeSource.dstCsetId = reader.ReadInt64();
            mergeSource.dstBrId = reader.ReadInt64();

            mergeSource.mergeOptions = (MergeOptions)reader.ReadUInt32();

            mergeSource.repInfo = SerializedObjectManager.DeserializeClientSideRepositoryInfo(reader);

            bool isValueNotNull = reader.ReadBoolean();
            if (isValueNotNull)
            {
                // The wrapper starts with no data, fills itself from the stream and is then stored
                // as the pending merge links.
                SerializedPendingMergeLinks serPendingMergeLinks = new SerializedPendingMergeLinks(null);
                serPendingMergeLinks.Deserialize(reader);
                mergeSource.pendingMergeLinks = serPendingMergeLinks;
            }

            isValueNotNull = reader.ReadBoolean();
            if (isValueNotNull)
            {
                mergeSource.PreviousSolvedConflicts = SerializeMergeResult.DeserializeMergeConflictArray(
                    includeRevGuids,
                    hashInfoSerializationOptions,
                    reader);
            }

            if (reader.ReadBoolean())
            {
                SerializedTreeChangedNode serTreeChNode =
                    new SerializedTreeChangedNode(RepId.Invalid, null, false,
                        includeRevGuids, hashInfoSerializationOptions);
                serTreeChNode.Deserialize(reader);
                mergeSource.wkChanges = serTreeChNode.Data;
            }

            if (!inclueCloakedInfo)
                return mergeSource;

            isValueNotNull = reader.ReadBoolean();
            if (isValueNotNull)
                mergeSource.CloakedInfo = DeserializeMergeCloakedInfo(reader);

            return mergeSource;
        }

        internal static void SerializeMergeCloakedInfo(
            MergeCloakedInfo cloakedInfo,
            PlasticBinaryWriter writer)
        {
            // A null rule list is written as a count of 0, so it reads back as an empty list
            // rather than null.
            if (cloakedInfo.CloakedRules != null)
            {
                writer.WriteInt32(cloakedInfo.CloakedRules.Count);
                foreach (string rule in cloakedInfo.CloakedRules)
                    writer.WriteString(rule);
            }
            else
            {
                writer.WriteInt32(0);
            }

            // Options are stored in one byte, so only values up to 255 survive the round trip.
            writer.WriteByte((byte)cloakedInfo.Options);
            writer.WriteString(cloakedInfo.MountPath);
        }

        internal static MergeCloakedInfo DeserializeMergeCloakedInfo(PlasticBinaryReader reader)
        {
            MergeCloakedInfo result = new MergeCloakedInfo();

            int rulesCount = reader.ReadInt32();
            // The list is always created, so CloakedRules is never null after reading; a count of
            // 0 or less leaves it empty.
            result.CloakedRules = new List<string>();
            for (int i = 0; i < rulesCount; i++)
                result.CloakedRules.Add(reader.ReadString());

            result.Options = (CloakedOptions)reader.ReadByte();
            result.MountPath = reader.ReadString();

            return result;
        }
    }
}
