/*
 * Sends one Guid after the version, and the reader takes both back in the same order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ExecuteAfterTriggerMessage : INetworkMessage
    {
        public Guid GUID;
        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // SerializedObjectManager encodes the Guid, and DeserializeGUID must decode it the
            // same way.
            SerializedObjectManager.SerializeGUID(GUID, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            GUID = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
