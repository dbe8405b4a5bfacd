/*
 * Transfers an array of child items after a version-0 header; ItemHandlerMessagesSerialization
 * handles the whole array layout.
 */
using PlasticPipe.PlasticProtocol.Messages.Serialization;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class ChildItemArrayResponseMessage : INetworkMessage
    {
        public ChildItemArrayResponseMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ItemHandlerMessagesSerialization.SerializeChildItemArray(
                ChildItems, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // The array follows the version header directly, so it must be read right after the
            // version check with nothing in between.
            ChildItems = ItemHandlerMessagesSerialization.DeserializeChildItemArray(reader);
        }

        internal byte Version = 0;

        internal ChildItem[] ChildItems;
    }
}
