/*
 * Request and response messages for a key-value store, each turning its public fields into a
 * binary stream and back. In every class, Serialize and Deserialize walk the fields in the same
 * order, so a field added to one must be added at the same position in the other. Three internal
 * helpers hold the shared encodings. Key lists are a count plus two 64-bit halves per key,
 * value-info lists use a zero id to stand for a null entry, and data packets are a size followed
 * by raw bytes. Classes that carry a DataPacket release its buffer in a finally block once
 * Serialize ends, whether writing succeeded or threw.
 */
using System;
using System.Collections.Generic;

using Codice.Accelerator.Common;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Asks for the values stored under a list of 128-bit keys in one organization and namespace;
    /// the server stub answers with a ValueInfoListResponseMessage.
    /// </summary>
    public class GetKeyValuesMessage : INetworkMessage
    {
        public byte Version = 0;
        public byte MaxResponseVersion = 0;

        public string Organization;
        public string NamespaceName;
        public List<UInt128> Keys;
        public SEID User;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // A null Organization goes out as an empty string, so the receiving side gets an empty
            // string back rather than null; NamespaceName and the same two fields in every message
            // below are handled the same way.
            writer.WriteString(Organization == null ? string.Empty : Organization);
            writer.WriteString(NamespaceName == null ? string.Empty : NamespaceName);

            // Keys must be non-null here, because the helper reads keys.Count without a check.
            SerializeKeysList.Serialize(Keys, writer);
            SerializedSecurityObjectManager.SerializeSEID(User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Reads mirror Serialize field by field; moving one read shifts every read after it
            // and misparses the rest of the stream.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Organization = reader.ReadString();
            NamespaceName = reader.ReadString();

            Keys = SerializeKeysList.Deserialize(reader);
            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }

    /// <summary>
    /// Requests stored data for a list of value ids plus a list of Segments values; the stub
    /// replies with a DataPacketMessage built from the handler's packet.
    /// </summary>
    public class GetValuesDataMessage : INetworkMessage
    {
        public byte Version = 0;
        public byte MaxResponseVersion = 0;

        public string Organization;
        public string NamespaceName;
        public List<uint> Ids;
        public List<ulong> Segments;
        public SEID User;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(Organization == null ? string.Empty : Organization);
            writer.WriteString(NamespaceName == null ? string.Empty : NamespaceName);

            // Each list goes out as an Int32 count followed by its items, so Ids and Segments may
            // differ in length; for Ids {5, 9} the stream holds 2, then 5, then 9.
            writer.WriteInt32(Ids.Count);

            for (int i = 0; i < Ids.Count; i++)
            {
                writer.WriteUInt32(Ids[i]);
            }

            writer.WriteInt32(Segments.Count);

            for (int i = 0; i < Segments.Count; i++)
            {
                writer.WriteUInt64(Segments[i]);
            }

            SerializedSecurityObjectManager.SerializeSEID(User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Organization = reader.ReadString();
            NamespaceName = reader.ReadString();

            int idCount = reader.ReadInt32();

            // Lists are rebuilt from the counts just read, so a count of zero yields an empty list
            // rather than null.
            Ids = new List<uint>();
            for (int i = 0; i < idCount; i++)
            {
                Ids.Add(reader.ReadUInt32());
            }

            int segmentCount = reader.ReadInt32();

            Segments = new List<ulong>();
            for (int i = 0; i < segmentCount; i++)
            {
                Segments.Add(reader.ReadUInt64());
            }

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }

    /// <summary>
    /// Requests a number of new value ids; Count is passed unchanged to the handler by the stub.
    /// </summary>
    public class GetNewValueIdsMessage : INetworkMessage
    {
        public byte Version = 0;
        public byte MaxResponseVersion = 0;

        public string Organization;
        public string NamespaceName;

        public int Count;
        public SEID User;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // In this and each later request message, MaxResponseVersion is written right after
            // the method version, and Deserialize reads it back at the same point.
            writer.WriteByte(MaxResponseVersion);

            writer.WriteString(Organization == null ? string.Empty : Organization);
            writer.WriteString(NamespaceName == null ? string.Empty : NamespaceName);

            writer.WriteInt32(Count);

            SerializedSecurityObjectManager.SerializeSEID(User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            MaxResponseVersion = reader.ReadByte();

            Organization = reader.ReadString();
            NamespaceName = reader.ReadString();

            Count = reader.ReadInt32();

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }

    /// <summary>
    /// Uploads value data as a single DataPacket, with no keys attached.
    /// </summary>
    public class SetValuesDataMessage : INetworkMessage
    {
        public byte Version = 0;
        public byte MaxResponseVersion = 0;

        public string Organization;
        public string NamespaceName;
        public DataPacket Packet;
        public SEID User;
        
        public void Serialize(PlasticBinaryWriter writer)
        {
            // The try/finally releases the packet buffer after writing even when a write throws,
            // so callers should not use Packet's buffer after Serialize.
            try
            {
                MethodVersion.Serialize(writer, Version);

                writer.WriteByte(MaxResponseVersion);

                writer.WriteString(Organization == null ? string.Empty : Organization);
                writer.WriteString(NamespaceName == null ? string.Empty : NamespaceName);

                SerializeDataPacket.Serialize(Packet, writer);
                SerializedSecurityObjectManager.SerializeSEID(User, writer);
            }
            finally
            {
                if (Packet != null)
                    Packet.ReleaseBuffer();
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            MaxResponseVersion = reader.ReadByte();

            Organization = reader.ReadString();
            NamespaceName = reader.ReadString();

            // Packet is always a new object here, so a null packet on the sending side, written as
            // size 0, arrives as a DataPacket object rather than null.
            Packet = new DataPacket();
            Packet.InitFromReader(reader);

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }

    /// <summary>
    /// Stores value infos under keys; Keys and Values travel as two separate lists, each with its
    /// own count.
    /// </summary>
    public class SetKeyValuesMessage : INetworkMessage
    {
        public byte Version = 0;
        public byte MaxResponseVersion = 0;

        public string Organization;
        public string NamespaceName;
        public List<UInt128> Keys;
        public List<ValueInfo> Values;
        public SEID User;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteByte(MaxResponseVersion);

            writer.WriteString(Organization == null ? string.Empty : Organization);
            writer.WriteString(NamespaceName == null ? string.Empty : NamespaceName);

            SerializeKeysList.Serialize(Keys, writer);
            // Values may hold null entries; the helper encodes each as a lone zero id.
            SerializeValueInfoList.Serialize(Values, writer);
 
            SerializedSecurityObjectManager.SerializeSEID(User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            MaxResponseVersion = reader.ReadByte();

            Organization = reader.ReadString();
            NamespaceName = reader.ReadString();

            Keys = SerializeKeysList.Deserialize(reader);
            Values = SerializeValueInfoList.Deserialize(reader);

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }

    /// <summary>
    /// Removes the listed keys from one namespace; the stub answers with a VoidMessage.
    /// </summary>
    public class DeleteKeysMessage : INetworkMessage
    {
        public byte Version = 0;
        public byte MaxResponseVersion = 0;

        public string Organization;
        public string NamespaceName;
        public List<UInt128> Keys;
        public SEID User;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteByte(MaxResponseVersion);

            writer.WriteString(Organization == null ? string.Empty : Organization);
            writer.WriteString(NamespaceName == null ? string.Empty : NamespaceName);

            SerializeKeysList.Serialize(Keys, writer);

            SerializedSecurityObjectManager.SerializeSEID(User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            MaxResponseVersion = reader.ReadByte();

            Organization = reader.ReadString();
            NamespaceName = reader.ReadString();

            Keys = SerializeKeysList.Deserialize(reader);

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }

    /// <summary>
    /// Response for GetKeyValues: only the method version and a value-info list, which may contain
    /// null entries.
    /// </summary>
    public class ValueInfoListResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public List<ValueInfo> Values;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializeValueInfoList.Serialize(Values, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Values = SerializeValueInfoList.Deserialize(reader);
        }
    }

    /// <summary>
    /// Stores keys together with per-value sizes, hashes and one DataPacket of data in a single
    /// request.
    /// </summary>
    public class SetKeyValuesWithDataMessage : INetworkMessage
    {
        public byte Version = 0;
        public byte MaxResponseVersion = 0;
 
        public string Organization;
        public string NamespaceName;
        public List<UInt128> Keys;
        public List<int> Sizes;
        public List<ulong> Hashes;
        public DataPacket Packet;
        public SEID User;

        public void Serialize(PlasticBinaryWriter writer)
        {
            try
            {
                MethodVersion.Serialize(writer, Version);

                writer.WriteByte(MaxResponseVersion);

                writer.WriteString(Organization == null ? string.Empty : Organization);
                writer.WriteString(NamespaceName == null ? string.Empty : NamespaceName);
 
                SerializeKeysList.Serialize(Keys, writer);

                // Sizes and then Hashes are each written as their own count plus items, after
                // Keys; for Sizes {10, 20} the stream holds 2, 10, 20.
                writer.WriteInt32(Sizes.Count);

                for (int i = 0; i < Sizes.Count; i++)
                {
                    writer.WriteInt32(Sizes[i]);
                }

                writer.WriteInt32(Hashes.Count);
                for (int i = 0; i < Hashes.Count; i++)
                {
                    writer.WriteUInt64(Hashes[i]);
                }

                SerializeDataPacket.Serialize(Packet, writer);

                SerializedSecurityObjectManager.SerializeSEID(User, writer);
            }
            finally
            {
                // Runs even if an earlier write threw, so the packet buffer is always given back
                // once Serialize ends.
                if (Packet != null)
                    Packet.ReleaseBuffer();
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            MaxResponseVersion = reader.ReadByte();

            Organization = reader.ReadString();
            NamespaceName = reader.ReadString();

            Keys = SerializeKeysList.Deserialize(reader);
 
            int sizesCount = reader.ReadInt32();

            Sizes = new List<int>();
            for (int i = 0; i < sizesCount; i++)
            {
                Sizes.Add(reader.ReadInt32());
            }

            int hashCount = reader.ReadInt32();
            Hashes = new List<ulong>();
            for (int i = 0; i < hashCount; i++)
            {
                Hashes.Add(reader.ReadUInt64());
            }

            Packet = new DataPacket();
            Packet.InitFromReader(reader);

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }

    /// <summary>
    /// Same layout as DeleteKeysMessage, with the method version, MaxResponseVersion, two strings,
    /// keys and user; only the method code it arrives under tells the stub which one it is.
    /// </summary>
    public class GetKeyValuesWithDataMessage : INetworkMessage
    {
        public byte Version = 0;
        public byte MaxResponseVersion = 0;

        public string Organization;
        public string NamespaceName;
        public List<UInt128> Keys;
        public SEID User;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteByte(MaxResponseVersion);

            writer.WriteString(Organization == null ? string.Empty : Organization);
            writer.WriteString(NamespaceName == null ? string.Empty : NamespaceName);

            SerializeKeysList.Serialize(Keys, writer);

            SerializedSecurityObjectManager.SerializeSEID(User, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            MaxResponseVersion = reader.ReadByte();

            Organization = reader.ReadString();
            NamespaceName = reader.ReadString();

            Keys = SerializeKeysList.Deserialize(reader);

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }

    /// <summary>
    /// Response pairing a value-info list with a DataPacket, filled from the handler's
    /// ValuesInfosWithData.
    /// </summary>
    public class GetKeyValuesWithDataResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public List<ValueInfo> Values;
        public DataPacket Packet;

        public void Serialize(PlasticBinaryWriter writer)
        {
            // Values are written before the packet and read back in that order; the packet buffer
            // is released in finally after writing.
            try
            {
                MethodVersion.Serialize(writer, Version);

                SerializeValueInfoList.Serialize(Values, writer);
                SerializeDataPacket.Serialize(Packet, writer);
            }
            finally
            {
                if (Packet != null)
                    Packet.ReleaseBuffer();
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Values = SerializeValueInfoList.Deserialize(reader);

            Packet = new DataPacket();
            Packet.InitFromReader(reader);
        }
    }

    /// <summary>
    /// Response for GetNewValueIds, carrying the handler's ids as an Int32 count followed by each
    /// uint.
    /// </summary>
    public class GetNewValueIdsResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public List<uint> Values;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteInt32(Values.Count);

            for (int i = 0; i < Values.Count; i++)
            {
                writer.WriteUInt32(Values[i]);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            var valueCount = reader.ReadInt32();

            Values = new List<uint>();
            for (int i = 0; i < valueCount; i++)
            {
                Values.Add(reader.ReadUInt32());
            }
        }
    }

    /// <summary>
    /// Encodes 128-bit keys as a count followed by two UInt64 values per key, high half first.
    /// </summary>
    internal static class SerializeKeysList
    {
        /// <summary>
        /// The count comes first so Deserialize knows how many pairs to read.
        /// </summary>
        internal static void Serialize(List<UInt128> keys, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(keys.Count);

            for (int i = 0; i < keys.Count; i++)
            {
                // Shifting right by 64 and casting gives the high half, and the plain cast keeps
                // the low 64 bits; for key 2^64 + 3 this writes 1, then 3.
                writer.WriteUInt64((ulong)(keys[i] >> 64));
                writer.WriteUInt64((ulong)keys[i]);
            }
        }

        internal static List<UInt128> Deserialize(PlasticBinaryReader reader)
        {
            int keyCount = reader.ReadInt32();

            var result = new List<UInt128>();
            for (int i = 0; i < keyCount; i++)
            {
                // Reads follow the same high-then-low order, and UInt128(high, low) rebuilds the
                // key: 1 and 3 give back 2^64 + 3.
                ulong high = reader.ReadUInt64();
                ulong low = reader.ReadUInt64();

                result.Add(new UInt128(high, low));
            }

            return result;
        }
    }

    /// <summary>
    /// Writes a packet as an Int32 size followed by that many bytes, taken from the start of its
    /// buffer.
    /// </summary>
    internal static class SerializeDataPacket
    {
        internal static void Serialize(DataPacket packet, PlasticBinaryWriter writer)
        {
            // A null packet becomes size 0 with no bytes, so the fields after it still line up on
            // the reading side.
            if (packet == null)
            {
                writer.WriteInt32(0);
                return;
            }

            // GetSize is cast to int, and only the first size bytes of the buffer are sent, even
            // if the buffer is larger.
            var size = (int)packet.GetSize();
            var buffer = packet.GetBuffer();

            writer.WriteInt32(size);
            writer.WriteBytes(buffer, 0, size);
        }
    }

    /// <summary>
    /// Encodes a ValueInfo list in which a zero id marks a null entry.
    /// </summary>
    internal static class SerializeValueInfoList
    {
        internal static void Serialize(List<ValueInfo> values, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(values.Count);

            foreach(ValueInfo value in values)
            {
                // A null entry is only a zero id, with no size or hash, so entries differ in
                // length; the list [A, null] becomes 2, A.Id, A.Size, A.Hash, 0.
                if (value == null)
                {
                    writer.WriteUInt32(0);
                    continue;
                }

                writer.WriteUInt32(value.Id);
                writer.WriteInt64(value.Size);
                writer.WriteUInt64(value.Hash);
            }
        }

        internal static List<ValueInfo> Deserialize(PlasticBinaryReader reader)
        {
            var valueCount = reader.ReadInt32();

            var result = new List<ValueInfo>();
            for (int i = 0; i < valueCount; i++)
            {
                var id = reader.ReadUInt32();

                // A zero id is the null marker, so no size or hash follows for this entry and the
                // next read is the next entry's id.
                if (id == 0)
                {
                    result.Add(null);
                    continue;
                }

                // C# evaluates arguments left to right, so ReadInt64 takes the size before
                // ReadUInt64 takes the hash, matching the order Serialize wrote them in.
                result.Add(new ValueInfo(
                    id, reader.ReadInt64(), reader.ReadUInt64()));
            }

            return result;
        }
    }
}
