/*
 * Uses the CreateBranchMessage layout with one more field: an unsigned 64-bit count of UTC ticks,
 * written after the branch. Deserialize reads the version, the branch and then the ticks, in that
 * order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateBranchWithUtcTimeTicksMessage : INetworkMessage
    {
        public byte Version = 0;
        public BranchInfo BranchInfo;
        /// <summary>
        /// Travels as an unsigned 64-bit value, so the reader gets back exactly the number that was
        /// written.
        /// </summary>
        public UInt64 UtcTimeTicks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleBranchInfo(BranchInfo, writer);
            writer.WriteUInt64(UtcTimeTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            BranchInfo = ObjectSerialization.DeserializeSingleBranchInfo(reader);
            UtcTimeTicks = reader.ReadUInt64();
        }
    }
}
