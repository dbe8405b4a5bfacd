/*
 * Looks up a marker by name in a repository: a version byte, the RepId, then the name written with
 * the writer's string encoding.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetMarkerInfoByNameMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public string MarkerName;

        public GetMarkerInfoByNameMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(MarkerName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // ReadString pairs with WriteString on the sending side, so both ends must use the
            // same string format.
            MarkerName = reader.ReadString();
        }
    }
}
