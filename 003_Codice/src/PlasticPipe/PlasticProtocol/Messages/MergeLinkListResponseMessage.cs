/*
 * Sends merge links as pairs of changeset ids: a version byte of 0, an Int32 count, then each
 * link's source id and destination id as Int64. Deserialize rebuilds MergeLink objects in the same
 * order.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class MergeLinkListResponseMessage : INetworkMessage
    {
        internal IList<MergeLink> MergeLinks;
        internal byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteInt32(MergeLinks.Count);

            for (int i = 0; i < MergeLinks.Count; i++)
            {
                writer.WriteInt64(MergeLinks[i].SrcCsetId);
                writer.WriteInt64(MergeLinks[i].DstCsetId);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int mergeLinksCount = reader.ReadInt32();

            List<MergeLink> mergeLinks = new List<MergeLink>();
            for (int i = 0; i < mergeLinksCount; i++)
            {
                MergeLink mergeLink = new MergeLink();
                mergeLink.SrcCsetId = reader.ReadInt64();
                mergeLink.DstCsetId = reader.ReadInt64();
                mergeLinks.Add(mergeLink);
            }
            // An array is stored behind the IList, so calling Add or Remove on the result throws
            // NotSupportedException.
            MergeLinks = mergeLinks.ToArray();
        }
    }
}
