/*
 * Carries a repository id and a set of branch candidates over the wire. The layout is a version
 * byte, then the RepId, then the candidates, and Deserialize reads them back in that order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class FilterBranchesCandidatesMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;
        public SerializedBranchesCandidates BranchesCandidates;

        public FilterBranchesCandidatesMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            BranchesCandidates.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // A fresh instance built with a null argument receives the candidates from the reader,
            // replacing whatever the field held before.
            BranchesCandidates = new SerializedBranchesCandidates(null);
            BranchesCandidates.Deserialize(reader);
        }
    }
}
