/*
 * Sends a repository id together with the UtcTimeTicks value as an unsigned 64-bit integer, at
 * version 0 and with no MaxResponseVersion byte.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe;
using PlasticPipe.PlasticProtocol;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class ResetRepositoryDateIfEmptyMessage : INetworkMessage
    {
        internal byte Version = 0;

        internal RepId RepId;
        internal ulong UtcTimeTicks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The ticks are written unsigned and read back with ReadUInt64, so no value is
            // reinterpreted as negative in transit.
            writer.WriteUInt64(UtcTimeTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            UtcTimeTicks = reader.ReadUInt64();
        }
    }
}
