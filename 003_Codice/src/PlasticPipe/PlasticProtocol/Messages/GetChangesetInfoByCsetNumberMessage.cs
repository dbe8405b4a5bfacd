/*
 * Carries a lookup of a changeset by its number within one repository. Only version 0 exists, laid
 * out as version, repository id and a 64-bit number.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetChangesetInfoByCsetNumberMessage : INetworkMessage
    {
        internal RepId RepId;
        internal long CsetNumber;

        internal byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(CsetNumber);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CsetNumber = reader.ReadInt64();
        }
    }
}
