/*
 * Asks for the values of a named attribute within a repository. The message is the version byte,
 * the RepId, and then AttributeName as a string. Deserialize reads the three fields in that same
 * order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetValuesForAttributeMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;

        public string AttributeName;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(AttributeName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            AttributeName = reader.ReadString();
        }
    }
}
