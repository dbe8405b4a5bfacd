/*
 * Request for the report of one purge: a version byte, the purge Guid, then the report option
 * flags cast to Int32. Deserialize reads them back in the same order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetPurgeReportMessage : INetworkMessage
    {
        internal byte Version = MethodVersion.ZERO;

        internal Guid PurgeId;
        internal PurgeReportOptions Options;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeGUID(PurgeId, writer);
            writer.WriteInt32((int)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            PurgeId = SerializedObjectManager.DeserializeGUID(reader);
            Options = (PurgeReportOptions)reader.ReadInt32();
        }
    }
}
