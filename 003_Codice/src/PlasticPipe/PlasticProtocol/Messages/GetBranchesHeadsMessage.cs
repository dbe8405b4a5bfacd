/*
 * Sends a repository id and a branches filter, written after the version byte and RepId. The
 * filter goes through this instance's SerializedSyncObjectManager on both the writing and reading
 * side.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetBranchesHeadsMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public BranchesFilter Filter;

        public GetBranchesHeadsMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            serializedSyncObjectManager.SerializeBranchesFilter(Filter, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Filter = serializedSyncObjectManager.DeserializeBranchesFilter(reader);
        }

        /// <summary>
        /// Created by a field initializer, so it exists before Serialize or Deserialize runs, and
        /// each message instance has its own manager.
        /// </summary>
        SerializedSyncObjectManager serializedSyncObjectManager =
            new SerializedSyncObjectManager();
    }
}
