/*
 * Returns one query result, written with its result type and version and read back with the
 * version alone. Versions 0 through 6 are accepted.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class QueryResultResponseMessage : INetworkMessage
    {
        public QueryResultResponseMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            QuerySerialization.SerializeQueryResult(QueryResult, writer, QueryResultType, Version);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 6);

            QueryResult = QuerySerialization.DeserializeQueryResult(reader, Version);
        }

        internal byte Version = 6;

        internal object QueryResult;
        /// <summary>
        /// Used only when writing; Deserialize does not set it.
        /// </summary>
        internal EnumQueryObjectType QueryResultType;
    }
}
