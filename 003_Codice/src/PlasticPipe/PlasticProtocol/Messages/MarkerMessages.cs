/*
 * Network messages that act on markers in a repository: check whether one exists, create one
 * (optionally with UTC ticks), delete it, rename it, or attach it to a changeset. Each message
 * writes its Version and then RepId before its own fields, and Deserialize reads them back in the
 * same order; marker bodies are written and read through ObjectSerialization.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// The only message here defaulting to Version 1, and its Deserialize reads the version through
    /// the version-one check rather than the version-zero one used by the rest.
    /// </summary>
    public class CheckMarkerExistsMessage : INetworkMessage
    {
        public byte Version = 1;

        public RepId RepId;
        public MarkerInfo MarkerInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleMarkerInfo(MarkerInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // After the version the field order is RepId then MarkerInfo, the same as
            // CreateMarkerMessage.
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerInfo = ObjectSerialization.DeserializeSingleMarkerInfo(reader);
        }
    }

    public class CreateMarkerMessage : INetworkMessage
    {
        public byte Version = 0;

        public RepId RepId;
        public MarkerInfo MarkerInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleMarkerInfo(MarkerInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerInfo = ObjectSerialization.DeserializeSingleMarkerInfo(reader);
        }
    }

    /// <summary>
    /// Extends the CreateMarkerMessage layout by one trailing UInt64, UtcTimeTicks; since it comes
    /// last, the reader must consume MarkerInfo fully before reading it.
    /// </summary>
    public class CreateMarkerWithUtcTimeTicksMessage : INetworkMessage
    {
        public byte Version = 0;

        public RepId RepId;
        public MarkerInfo MarkerInfo;
        /// <summary>
        /// Unsigned, unlike the signed Int64 tick fields in the lock messages, so it is written and
        /// read with the UInt64 calls.
        /// </summary>
        public ulong UtcTimeTicks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleMarkerInfo(MarkerInfo, writer);
            writer.WriteUInt64(UtcTimeTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerInfo = ObjectSerialization.DeserializeSingleMarkerInfo(reader);
            UtcTimeTicks = reader.ReadUInt64();
        }
    }

    /// <summary>
    /// Identifies the marker by numeric id rather than by a full MarkerInfo.
    /// </summary>
    public class DeleteMarkerMessage : INetworkMessage
    {
        public byte Version = 0;

        public RepId RepId;
        public long MarkerId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(MarkerId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerId = reader.ReadInt64();
        }
    }

    /// <summary>
    /// Body is RepId, the marker id, then NewName as a string.
    /// </summary>
    public class RenameMarkerMessage : INetworkMessage
    {
        public byte Version = 0;

        public RepId RepId;
        public long MarkerId;
        public string NewName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(MarkerId);
            writer.WriteString(NewName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerId = reader.ReadInt64();
            NewName = reader.ReadString();
        }
    }

    /// <summary>
    /// Links marker MarkerId to changeset CsetId; both are Int64 and written in that order, so
    /// swapping the two writes would silently swap them on the receiving side.
    /// </summary>
    public class MarkChangesetMessage : INetworkMessage
    {
        public byte Version = 0;

        public RepId RepId;
        public long MarkerId;
        public long CsetId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(MarkerId);
            writer.WriteInt64(CsetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerId = reader.ReadInt64();
            CsetId = reader.ReadInt64();
        }
    }
}
