/*
 * Carries a request to run a query string against one repository. The version is fixed at 0 and
 * there is no response-version byte. Fields go in the order version, repository id, query string.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class ExecuteQueryMessage : INetworkMessage
    {
        internal RepId RepId;
        internal string Query;

        internal byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteString(Query);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Query = reader.ReadString();
        }
    }
}
