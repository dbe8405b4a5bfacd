/*
 * Returns one SecuredPathInfo. Unlike the list response, it encodes through ObjectSerialization,
 * so the single and list formats are maintained in different helpers. The version comes first on
 * both sides.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

using ObjectSerialization = PlasticPipe.PlasticProtocol.Messages.Serialization.ObjectSerialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SecuredPathInfoResponseMessage : INetworkMessage
    {
        public SecuredPathInfo SecuredPathInfo;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // Any null handling for SecuredPathInfo lives in SerializeSingleSecuredPathInfo.
            ObjectSerialization.SerializeSingleSecuredPathInfo(SecuredPathInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            SecuredPathInfo = ObjectSerialization.DeserializeSingleSecuredPathInfo(reader);
        }
    }
}
