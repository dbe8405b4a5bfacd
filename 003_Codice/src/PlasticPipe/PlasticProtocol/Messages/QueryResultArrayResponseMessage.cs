/*
 * Returns an array of query results. Each result is written with its own result type and the
 * message version, and is read back with the version alone.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class QueryResultArrayResponseMessage : INetworkMessage
    {
        public QueryResultArrayResponseMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteInt32(QueryResults.Length);
            for (int i = 0; i < QueryResults.Length; ++i)
            {
                // QueryResultTypes is indexed in step with QueryResults, so it needs an entry for
                // every result.
                QuerySerialization.SerializeQueryResult(
                    QueryResults[i],
                    writer,
                    QueryResultTypes[i],
                    Version);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 6);

            int numResults = reader.ReadInt32();
            // A negative count throws; zero gives an empty array.
            if (numResults < 0)
                throw new ArgumentOutOfRangeException("numResults");
            List<object> results = new List<object>();
            for (int i = 0; i < numResults; ++i)
            {
                results.Add(QuerySerialization.DeserializeQueryResult(reader, Version));
            }
            // Only QueryResults is filled when reading; QueryResultTypes is not sent over the
            // wire.
            QueryResults = results.ToArray();
        }

        internal byte Version = 6;

        internal object[] QueryResults;
        internal EnumQueryObjectType[] QueryResultTypes;
    }
}
