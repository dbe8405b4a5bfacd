/*
 * Identifies a repository transaction to commit by its GUID, which is sent after the version
 * marker.
 */
using System;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RepCommitTransactionMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeGUID(TrId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            TrId = SerializedObjectManager.DeserializeGUID(reader);
        }
        /// <summary>
        /// Written and read with the shared GUID helpers, so it uses the same encoding as other
        /// messages that call them.
        /// </summary>
        public Guid TrId;
        public byte Version = 0;
    }
}
