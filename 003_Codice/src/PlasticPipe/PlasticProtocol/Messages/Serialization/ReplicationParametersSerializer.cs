/*
 * Writes ReplicationParameters as base, start and end changeset ids, a count-prefixed list of
 * missing changeset ids, and two flags, and reads them back in that order.
 */
using System.Collections.Generic;

using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public class ReplicationParametersSerializer
    {
        public static void SerializeReplicationParameters(
            ReplicationParameters parameters, PlasticBinaryWriter writer)
        {
            writer.WriteInt64(parameters.BaseChangeset);

            writer.WriteInt64(parameters.StartChangeset);

            writer.WriteInt64(parameters.EndChangeset);

            // A null MissingCs writes count 0, so the reader gives an empty array and null does
            // not survive the round trip; for example [12, 15] writes 2, 12, 15.
            if (parameters.MissingCs == null)
            {
                writer.WriteInt32(0);
            }
            else
            {
                writer.WriteInt32(parameters.MissingCs.Length);

                for (int i = 0; i < parameters.MissingCs.Length; i++)
                {
                    writer.WriteInt64(parameters.MissingCs[i]);
                }
            }

            writer.WriteBool(parameters.FetchAcls);

            writer.WriteBool(parameters.CreatePackage);
        }

        public static ReplicationParameters DeserializeReplicationParameters(
            PlasticBinaryReader reader)
        {
            ReplicationParameters replicationParams = new ReplicationParameters();

            replicationParams.BaseChangeset = reader.ReadInt64();
            replicationParams.StartChangeset = reader.ReadInt64();
            replicationParams.EndChangeset = reader.ReadInt64();

            int count = reader.ReadInt32();

            // Any count of zero or less leaves the loop unrun, so MissingCs is always set to an
            // array, never null.
            List<long> missingCs = new List<long>();

            for (int i = 0; i < count; i++)
            {
                missingCs.Add(reader.ReadInt64());
            }

            replicationParams.MissingCs = missingCs.ToArray();

            // FetchAcls is read before CreatePackage, matching the write order.
            replicationParams.FetchAcls = reader.ReadBoolean();
            replicationParams.CreatePackage = reader.ReadBoolean();
            return replicationParams;
        }
    }
}
