/*
 * Carries the identifier of one repository behind a version-zero header; Serialize writes the
 * version byte and then the RepId, and Deserialize reads them back in that order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class StartImportPackageMessage : INetworkMessage
    {
        public RepId RepId;

        public byte Version = (byte)MethodVersionVersion.Zero;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }
}
