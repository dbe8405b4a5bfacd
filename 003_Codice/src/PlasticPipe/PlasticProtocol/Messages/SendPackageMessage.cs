/*
 * Sends a chunk of package data for a GUID at a given offset: the version byte, the GUID, a 64-bit
 * Offset, then a 32-bit length followed by that many bytes.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SendPackageMessage : INetworkMessage
    {
        public byte Version = 0;
        public Guid Guid;
        public long Offset;
        public byte[] Data;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeGUID(Guid, writer);
            writer.WriteInt64(Offset);
            // Data.Length is written before the bytes so that Deserialize can read the exact count
            // back with ReadBytes.
            writer.WriteInt32(Data.Length);
            writer.WriteBytes(Data, 0, Data.Length);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            Guid = SerializedObjectManager.DeserializeGUID(reader);
            Offset = reader.ReadInt64();
            int size = reader.ReadInt32();
            Data = reader.ReadBytes(size);
        }
    }
}
