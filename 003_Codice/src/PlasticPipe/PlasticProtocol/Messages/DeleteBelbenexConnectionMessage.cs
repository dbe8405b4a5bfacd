/*
 * Identifies a connection to delete by its repository and its Guid, written after the method
 * version as RepId then Guid. Deserialize reads the same three values in the same order, passing
 * the version through DeserializeCheckVersionZero.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteBelbenexConnectionMessage : INetworkMessage
    {
        public byte Version = Version00;

        public RepId RepId;
        public Guid Id;

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Id = SerializedObjectManager.DeserializeGUID(reader);
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedObjectManager.SerializeGUID(Id, writer);
        }
    }
}
