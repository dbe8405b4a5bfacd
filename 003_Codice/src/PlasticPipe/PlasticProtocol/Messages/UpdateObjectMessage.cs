/*
 * Carries an update of one repository object's fields, and only version 0 exists. Deserialize
 * creates the RepObjectInfo itself and lets ObjectSerialization fill its fields, matching the
 * field writer that Serialize calls.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class UpdateObjectMessage : INetworkMessage
    {
        internal RepId RepId;
        internal RepObjectInfo RepObjectInfo;

        internal byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeRepObjectInfoFields(RepObjectInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            RepObjectInfo = new RepObjectInfo();
            ObjectSerialization.DeserializeRepObjectInfoFields(RepObjectInfo, reader);
        }
    }
}
