/*
 * Requests a slice of a package identified by GUID: the version byte, the GUID, a 64-bit Offset
 * and a 32-bit Size, read back in the same order.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetPackageMessage : INetworkMessage
    {
        public byte Version = 0;
        public Guid Guid;
        /// <summary>
        /// Offset is written as 64 bits and Size as 32 bits, so Size is limited to the int range
        /// while Offset is not.
        /// </summary>
        public long Offset;
        public int Size;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeGUID(Guid, writer);
            writer.WriteInt64(Offset);
            writer.WriteInt32(Size);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            Guid = SerializedObjectManager.DeserializeGUID(reader);
            Offset = reader.ReadInt64();
            Size = reader.ReadInt32();
        }
    }
}
