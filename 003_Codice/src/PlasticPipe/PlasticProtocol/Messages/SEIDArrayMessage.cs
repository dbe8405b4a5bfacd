/*
 * Sends an array of SEID after the version. SerializedSecurityObjectManager encodes and decodes
 * the whole array, and both sides keep the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SEIDArrayMessage : INetworkMessage
    {
        public SEID[] SEIDArray;

        public byte Version = (byte)VersionNumber.ZERO;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // How a null or empty array is encoded is decided inside SerializeSEIDArray.
            SerializedSecurityObjectManager.SerializeSEIDArray(SEIDArray, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            SEIDArray = SerializedSecurityObjectManager.DeserializeSEIDArray(reader);
        }
    }
}
