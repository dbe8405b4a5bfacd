/*
 * Carries a single AttributeInfo as a versioned response. Serialize writes the version byte and
 * then the attribute through ObjectSerialization. Deserialize reads the two back in that same
 * order, so the field order on both sides must stay in step.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class AttributeInfoResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public AttributeInfo AttributeInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleAttributeInfo(AttributeInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            AttributeInfo = ObjectSerialization.DeserializeSingleAttributeInfo(reader);
        }
    }
}
