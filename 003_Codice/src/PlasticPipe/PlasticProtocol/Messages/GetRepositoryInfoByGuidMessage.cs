/*
 * Wraps one repository GUID behind a version-zero header; Serialize writes the version byte and
 * then the GUID, and Deserialize reads them in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetRepositoryInfoByGuidMessage : INetworkMessage
    {
        public System.Guid RepGuid;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // The GUID encoding comes from SerializedObjectManager, which also does the read side.
            SerializedObjectManager.SerializeGUID(RepGuid, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepGuid = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
