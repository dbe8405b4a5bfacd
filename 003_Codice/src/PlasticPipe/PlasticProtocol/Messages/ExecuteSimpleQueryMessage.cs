/*
 * Carries a single structured query for one repository. The message version gates the
 * response-version byte and is also passed to QuerySerialization to choose the query encoding, so
 * reader and writer must use the same version.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class ExecuteSimpleQueryMessage : INetworkMessage
    {
        internal RepId RepId;
        internal Query Query;

        internal byte Version = 2;
        internal byte MaxResponseVersion = 6;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            QuerySerialization.SerializeQuery(Query, writer, Version);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);
            // Versions below 2 send no response-version byte, so 0 is assumed.
            MaxResponseVersion = (Version >= 2) ? reader.ReadByte() : (byte)0; 

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            Query = QuerySerialization.DeserializeQuery(reader, Version);
        }
    }
}
