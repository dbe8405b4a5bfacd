/*
 * Requests several branches by id in one repository, sent at version 1. After the RepId comes a
 * count and then that many Int64 branch ids.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetBranchInfosMessage : INetworkMessage
    {
        public byte Version = 1;
        public RepId RepId;
        public List<long> BranchIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            // A null list and an empty list both go out as a count of 0. The receiver therefore
            // gets an empty, non-null list in either case.
            if (BranchIds == null || BranchIds.Count == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(BranchIds.Count);
            for (int i = 0; i < BranchIds.Count; i++)
            {
                writer.WriteInt64(BranchIds[i]);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Reads through DeserializeCheckVersionOne, which matches the default Version of 1
            // above.
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // A count of 0 or less leaves BranchIds as an empty list, because the loop does not
            // run.
            int count = reader.ReadInt32();
            BranchIds = new List<long>();
            for (int i = 0; i < count; i++)
            {
                BranchIds.Add(reader.ReadInt64());
            }
        }
    }
}
