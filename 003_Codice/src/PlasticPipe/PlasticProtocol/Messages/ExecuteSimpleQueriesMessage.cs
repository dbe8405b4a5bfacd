/*
 * Carries a batch of structured queries together with an array of repository ids. The message
 * version gates the response-version byte and is also handed to QuerySerialization for every
 * query, so both sides must encode and decode each query with the same version.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class ExecuteSimpleQueriesMessage : INetworkMessage
    {
        internal RepId[] RepIds;
        internal Query[] Queries;

        internal byte Version = 2;
        internal byte MaxResponseVersion = 6;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            RepIdArray.Serialize(RepIds, writer);
            // The count precedes the queries so that the reader knows how many to read.
            writer.WriteInt32(Queries.Length);

            for (int i = 0; i < Queries.Length; i++)
            {
                QuerySerialization.SerializeQuery(Queries[i], writer, Version);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);
            MaxResponseVersion = (Version >= 2) ? reader.ReadByte() : (byte)0;

            RepIds = RepIdArray.Deserialize(reader);

            int nQueries = reader.ReadInt32();

            // A negative count is rejected before any query is read. A count of zero yields an
            // empty Queries array.
            if (nQueries < 0)
                throw new InvalidDataException(
                    "Invalid number of queries: " + nQueries);

            List<Query> queries = new List<Query>();

            for (int i = 0; i < nQueries; i++)
            {
                queries.Add(QuerySerialization.DeserializeQuery(reader, Version));
            }

            Queries = queries.ToArray();
        }
    }
}
