/*
 * Wraps one SEID after the version byte. Both directions delegate its encoding to
 * SerializedSecurityObjectManager.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SEIDMessage : INetworkMessage
    {
        public byte Version = 0;
        public SEID SEID;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedSecurityObjectManager.SerializeSEID(SEID, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            SEID = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
