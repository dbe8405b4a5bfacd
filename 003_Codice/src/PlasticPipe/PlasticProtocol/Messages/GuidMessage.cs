/*
 * Wraps a single Guid after the version byte. It uses SerializedObjectManager's GUID methods, the
 * same encoding GetBranchInfoByGuidMessage uses.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GuidMessage : INetworkMessage
    {
        public byte Version = 0;
        public Guid Guid;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeGUID(Guid, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            Guid = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
