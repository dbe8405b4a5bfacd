/*
 * Request messages for revision lookups, object data reads and writes, file data removal,
 * directory children and try-checkin. Each one writes a version byte first and the repository id
 * next, and Deserialize reads fields in the order Serialize wrote them. Several messages gate
 * fields on the version: a newer sender adds a maximum response version byte or binary hashes, and
 * Deserialize fills in defaults when an older version arrives. Arrays go through LongArray and
 * ULongArray or an explicit Int32 count. TryCheckInMessage keeps version 0 peers working by
 * carrying its IsGluonTryCheckin option as a marker merge link appended on write and removed on
 * read.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Merge;
using System.Collections.Generic;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetRevisionInfoMessage : INetworkMessage
    {
        internal byte Version = 1;
        /// <summary>
        /// Sent only when Version is at least 1; a version 0 message is read back with this field
        /// set to 0.
        /// </summary>
        internal byte MaxResponseVersion = 3;
        internal RepId RepId;
        internal long RevisionId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(RevisionId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Accepts version 0 or 1; the extra byte is read only for version 1, so older senders
            // stay readable.
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            MaxResponseVersion = (Version >= 1)
                ? reader.ReadByte()
                : (byte)0x00;
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            RevisionId = reader.ReadInt64();
        }
    }


    internal class GetRevisionsInfoMessage : INetworkMessage
    {
        /// <summary>
        /// Version 2 adds MaxResponseVersion after the version byte; Deserialize accepts versions 1
        /// and 2 and uses 0 for version 1.
        /// </summary>
        internal byte Version = 2;
        internal byte MaxResponseVersion = 3;
        internal RepId RepId;
        internal List<long> RevisionIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // A count-prefixed list of Int64 ids; RevisionIds must be non-null here, and an empty
            // list is sent as a count of 0.
            writer.WriteInt32(RevisionIds.Count);

            foreach (long revId in RevisionIds)
            {
                writer.WriteInt64(revId);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 1, 2);
            MaxResponseVersion = (Version >= 2)
                ? reader.ReadByte()
                : (byte)0x00;

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // A count of zero or less leaves the list empty, because the loop does not run.
            int count = reader.ReadInt32();

            RevisionIds = new List<long>();
            
            for (int i = 0; i < count; i++)
            {
                RevisionIds.Add(reader.ReadInt64());
            }
        }
    }


    internal class GetObjectDataMessage : INetworkMessage
    {
        internal byte Version = 0;

        internal RepId RepId;

        internal long ObjId;
        internal EnumDataType DataType;
        /// <summary>
        /// Written as an unsigned 64-bit value after the Int16 data type, matching the read order.
        /// </summary>
        internal ulong Segment;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ObjId);
            writer.WriteInt16((short)DataType);
            writer.WriteUInt64(Segment);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            ObjId = reader.ReadInt64();
            DataType = (EnumDataType)reader.ReadInt16();
            Segment = reader.ReadUInt64();
        }
    }


    internal class GetObjectsDataMessage : INetworkMessage
    {
        internal byte Version = 0;

        internal RepId RepId;

        internal long[] RevIds;
        internal EnumDataType[] Types;
        internal ulong[] Segments;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            LongArray.Serialize(RevIds, writer);

            // Types has no array helper, so it is sent as an Int32 count followed by each value as
            // an Int16; RevIds and Segments each carry their own length prefix through the array
            // helpers.
            writer.WriteInt32(Types.Length);
            for (int i = 0; i < Types.Length; i++)
            {
                writer.WriteInt16((short)Types[i]);
            }

            ULongArray.Serialize(Segments, writer);

        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            RevIds = LongArray.Deserialize(reader);

            // Collected in a list and converted to an array, so a count of zero yields an empty
            // array.
            int auxTypesLength = reader.ReadInt32();
            List<EnumDataType> types = new List<EnumDataType>();

            for (int i = 0; i < auxTypesLength; i++)
            {
                types.Add((EnumDataType)reader.ReadInt16());
            }

            Types = types.ToArray();

            Segments = ULongArray.Deserialize(reader);
        }
    }


    internal class SetObjectDataMessage : INetworkMessage
    {
        internal byte Version = 0;

        internal RepId RepId;

        internal long ObjId;
        internal BaseObjectDataInfo Data;
        internal ulong Segment;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            
            writer.WriteInt64(ObjId);
            // Data sits between ObjId and Segment, so the reader must call the matching
            // single-object helper at the same point.
            ItemHandlerMessagesSerialization.Data.SerializeSingleBaseObjectDataInfo(Data, writer);
            writer.WriteUInt64(Segment);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjId = reader.ReadInt64();
            Data = ItemHandlerMessagesSerialization.Data.DeserializeSingleBaseObjectDataInfo(reader, null);
            Segment = reader.ReadUInt64();
        }
    }


    internal class SetObjectsDataMessage : INetworkMessage
    {
        internal byte Version = 0;

        internal RepId RepId;

        internal long[] ObjIds;
        internal BaseObjectDataInfo[] Data;
        internal ulong[] Segments;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            LongArray.Serialize(ObjIds, writer);

            // The data array is written between the id array and the segment array, and
            // Deserialize uses the matching array helper in the same position.
            ItemHandlerMessagesSerialization.Data.SerializeBaseObjectDataInfoArray(Data, writer);

            ULongArray.Serialize(Segments, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjIds = LongArray.Deserialize(reader);

            Data = ItemHandlerMessagesSerialization.Data.DeserializeBaseObjectDataInfoArray(reader, null);
            Segments = ULongArray.Deserialize(reader);
        }
    }


    internal class SetObjectsDataPacketMessage : INetworkMessage
    {
        internal byte Version = 0;

        internal RepId RepId;
        /// <summary>
        /// Must be non-null when serializing; its size is cast to int and used both as the length
        /// prefix and as the number of buffer bytes written.
        /// </summary>
        internal DataPacket Data;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt32((int)Data.GetSize());
            writer.WriteBytes((Data.GetBuffer()), 0, (int)Data.GetSize());
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

             RepId = SerializedObjectManager.DeserializeRepId(reader);

            // Rebuilt with InitFromReader, the same call DataPacketMessage uses, once the
            // repository id has been read.
            Data = new DataPacket();
            Data.InitFromReader(reader);
        }
    }


    internal class RemoveFilesDataMessage : INetworkMessage
    {
        internal byte Version = 0;

        internal RepId RepId;

        internal long[] ObjIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            LongArray.Serialize(ObjIds, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjIds = LongArray.Deserialize(reader);
        }
    }


    internal class GetRevisionChildrenMessage : INetworkMessage
    {
        internal byte Version = 0;

        internal RepId RepId;

        internal long DirectoryRevisionId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(DirectoryRevisionId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            DirectoryRevisionId = reader.ReadInt64();
        }
    }

    internal class TryCheckInMessage : INetworkMessage
    {
        /// <summary>
        /// Deserialize accepts versions 0 through this value; from version 2 onward the changed
        /// tree is serialized with binary hashes.
        /// </summary>
        internal const byte BINARY_HASH_SUPPORT_VERSION = 3;

        internal byte Version = BINARY_HASH_SUPPORT_VERSION;

        internal RepId RepId;
        internal long BranchId;
        internal Codice.CM.Common.Tree.ChangedNode ChangedTree;
        internal TryCheckinSource TryCiSource;
        internal Codice.CM.Common.TryCheckinOptions Options;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);

            // The tree sits behind a presence flag; Version >= 2 is passed to the tree serializer,
            // and GetHashOptions picks binary hashes for versions 2 and 3.
            writer.WriteBool(ChangedTree != null);
            if (ChangedTree != null)
            {
                SerializedTreeChangedNode tree = new SerializedTreeChangedNode(
                    RepId, ChangedTree,
                    true,
                    Version >= 2,
                    GetHashOptions(Version));

                tree.Serialize(writer);
            }

            // Version 0 has no slot for option bits, so the IsGluonTryCheckin flag is carried as a
            // marker merge link, assigned back to TryCiSource.pendingMergeLinks before the source
            // is written.
            if (Version == 0 && IsFlagSet(Options, Codice.CM.Common.TryCheckinOptions.IsGluonTryCheckin))
            {
                TryCiSource.pendingMergeLinks = AppendIsGluonTryCheckinHackMergeLink(TryCiSource.pendingMergeLinks);
            }

            ItemHandlerMessagesSerialization.Checkin.SerializeTryCheckinSource(TryCiSource, writer);

            // Version 0 sends only CheckChanged as a boolean and drops every other flag except the
            // marker above; later versions send the options as one byte, so only the low eight
            // bits of the flags survive.
            if (Version == 0)
            {
                writer.WriteBool(IsFlagSet(Options, Codice.CM.Common.TryCheckinOptions.CheckChanged));
            } else
            {
                writer.WriteByte((byte)Options);
            }
        }

        /// <summary>
        /// Checks whether the TryCheckin message is from Gluon. We need to use this check because Gluon needs to communicate
        /// with any server version.
        /// The way to detect if the TryCheckin message is from Gluon is checking that the message contains a dummy pending merge
        /// link with fields to -1 and Type to CherrypickSubtractive.as values. None real TryChecks will send this values to 
        /// the server.
        /// We can't just don't send pending merge links from Gluon, because uniqueness depends on it.
        /// We can't add new fields because the server deserialization of the message will break 
        /// </summary>
        /// <param name="mergeLinks"></param>
        /// <returns>True if it's a Gluon TryCheckin and false if not</returns>
        static bool IsIsGluonTryCheckin(Codice.CM.Common.Serialization.SerializedPendingMergeLinks mergeLinks)
        {
            // Matches when the dummy link is the last entry, since it is appended after any
            // real links.
            if (mergeLinks == null ||
                mergeLinks.Data == null ||
                mergeLinks.Data.Length == 0)
                return false;

            PendingMergeLink mergeLink = mergeLinks.Data[mergeLinks.Data.Length - 1];

            return mergeLink.MergeType == MergeType.IntervalCherrypickSubtractive &&
                mergeLink.SourceChangesetId == -1 &&
                mergeLink.BaseChangesetId == -1;
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // At this moment version 3 is the last version of this message

            Version = MethodVersion.DeserializeCheckVersion(reader, 0, BINARY_HASH_SUPPORT_VERSION);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();

            if (reader.ReadBoolean())
            {
                // Built with RepId.Invalid and no tree, then filled by Deserialize; the
                // version-dependent arguments mirror those in Serialize so both sides agree on the
                // layout.
                SerializedTreeChangedNode tree = new SerializedTreeChangedNode(
                    RepId.Invalid, null,
                    true,
                    Version >= 2,
                    GetHashOptions(Version));

                tree.Deserialize(reader);
                ChangedTree = tree.Data;
            }

            TryCiSource = ItemHandlerMessagesSerialization.Checkin.DeserializeTryCheckinSource(reader);

            // Versions 1 to 3 carry the options byte directly and need no marker handling.
            if (Version > 0)
            {
                Options = (Codice.CM.Common.TryCheckinOptions)reader.ReadByte();
                return;
            }

            // For version 0, Options is rebuilt from the CheckChanged boolean, and the links are
            // then checked for the marker.
            Options = reader.ReadBoolean() ? Codice.CM.Common.TryCheckinOptions.CheckChanged : Codice.CM.Common.TryCheckinOptions.None;

            if (!IsIsGluonTryCheckin(TryCiSource.pendingMergeLinks))
                return;
               
            // Strips the trailing marker so callers see only the links the sender had; for
            // example, three received links with the marker last become two links plus the
            // IsGluonTryCheckin flag.
            Options |= Codice.CM.Common.TryCheckinOptions.IsGluonTryCheckin;
            List<PendingMergeLink> realMergeLinks = new List<PendingMergeLink>(TryCiSource.pendingMergeLinks.Data);
            realMergeLinks.RemoveAt(realMergeLinks.Count - 1);
            TryCiSource.pendingMergeLinks = new Codice.CM.Common.Serialization.SerializedPendingMergeLinks(realMergeLinks.ToArray());
        }

        /// <summary>
        /// It appends a new pending merge link to the collection sent by the client. This new pending merge link is used to inform 
        /// the server that the TryCheckin message is from Gluon. See the IsIsGluonTryCheckin summary to know how we detect this.
        /// </summary>
        /// <param name="current">Current pending merge link collectio</param>
        /// <returns></returns>
        static Codice.CM.Common.Serialization.SerializedPendingMergeLinks AppendIsGluonTryCheckinHackMergeLink(Codice.CM.Common.Serialization.SerializedPendingMergeLinks current)
        {
            // Always appended last, because IsIsGluonTryCheckin inspects only the final entry.
            PendingMergeLink dummyPendingMergeLink = new PendingMergeLink(
                -1,
                -1,
                MergeType.IntervalCherrypickSubtractive);

            // A null or empty collection yields a new collection that holds only the marker.
            if (current == null || current.Data == null || current.Data.Length == 0)
                return new Codice.CM.Common.Serialization.SerializedPendingMergeLinks(new PendingMergeLink[] { dummyPendingMergeLink });

            List<PendingMergeLink> newPendingMergeLinks = new List<PendingMergeLink>(current.Data);
            newPendingMergeLinks.Add(dummyPendingMergeLink);

            return new Codice.CM.Common.Serialization.SerializedPendingMergeLinks(newPendingMergeLinks.ToArray());
        }

        /// <summary>
        /// Versions 0 and 1 give None, and 2 and above give UseBinary; Serialize and Deserialize
        /// both pass the message version, so the hash encoding matches on both sides.
        /// </summary>
        static SerializeHashInfo.Options GetHashOptions(byte version)
        {
            return version >= 2
                ? SerializeHashInfo.Options.UseBinary
                : SerializeHashInfo.Options.None;
        }

        /// <summary>
        /// True only when every bit of flag is set in options; with a flag of None (0) it is always
        /// true.
        /// </summary>
        static bool IsFlagSet(Codice.CM.Common.TryCheckinOptions options, Codice.CM.Common.TryCheckinOptions flag)
        {
            return (options & flag) == flag;
        }
    }
}
