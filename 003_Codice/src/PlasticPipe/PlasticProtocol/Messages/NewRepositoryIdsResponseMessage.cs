/*
 * Sends a list of repository ids as a version byte of 0, an Int32 count, then each id as Int64.
 * Deserialize always creates a new list, which is empty when the count is 0.
 */
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class NewRepositoryIdsResponseMessage : INetworkMessage
    {
        internal List<long> NewRepositoryIds;
        internal byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // NewRepositoryIds must be non-null. The count goes first so the reader knows how many
            // Int64 values follow.
            writer.WriteInt32(NewRepositoryIds.Count);

            foreach (long id in NewRepositoryIds)
            {
                writer.WriteInt64(id);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int repIdsCount = reader.ReadInt32();
            NewRepositoryIds = new List<long>();

            for (int i = 0; i < repIdsCount; i++)
                NewRepositoryIds.Add(reader.ReadInt64());
        }
    }
}
