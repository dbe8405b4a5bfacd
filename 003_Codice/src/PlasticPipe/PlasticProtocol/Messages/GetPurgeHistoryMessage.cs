/*
 * Request for one page of purge history: a version byte, then Start and Limit as Int32, Sort as a
 * single byte and Options as Int32, read back in that order through the version-zero check.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetPurgeHistoryMessage : INetworkMessage
    {
        internal byte Version = MethodVersion.ZERO;

        internal int Start;
        internal int Limit;
        internal OrderType Sort;
        internal PurgeHistoryOptions Options;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteInt32(Start);
            writer.WriteInt32(Limit);
            // Only the low byte of the enum value is sent, so OrderType values must fit in 0 to
            // 255 to survive the round trip.
            writer.WriteByte((byte)Sort);
            writer.WriteInt32((int)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Start = reader.ReadInt32();
            Limit = reader.ReadInt32();
            Sort = (OrderType)reader.ReadByte();
            Options = (PurgeHistoryOptions)reader.ReadInt32();
        }
    }
}
