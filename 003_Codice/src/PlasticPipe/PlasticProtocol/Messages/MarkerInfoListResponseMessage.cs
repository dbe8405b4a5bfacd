/*
 * Returns an array of marker infos. Writing sends the count, then each marker through a
 * SerializedObjectManager holding a SEID cache, then that cache as a trailing table. Reading takes
 * the markers first, then the table, and rewrites each marker's Owner from it. The two public
 * static helpers hold the whole array format.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class MarkerInfoListResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public MarkerInfo[] MarkerInfoList;

        public MarkerInfoListResponseMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializeMarkerInfoArray(MarkerInfoList, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            MarkerInfoList = DeserializeMarkerInfoArray(reader);
        }

        public static void SerializeMarkerInfoArray(
            MarkerInfo[] mkInfos,
            PlasticBinaryWriter writer)
        {
            // Null and empty both go out as a count of 0, and the reader turns 0 into an empty
            // array, so null never comes back.
            if (mkInfos == null || mkInfos.Length == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(mkInfos.Length);

            // The cache is given to the manager and written only after every marker, so the SEID
            // table follows the markers in the stream.
            Dictionary<SEID, short> seidCache = new Dictionary<SEID, short>();
            SerializedObjectManager serializedObjectManager = new SerializedObjectManager(
                seidCache, true, true);

            foreach (MarkerInfo mkInfo in mkInfos)
            {
                serializedObjectManager.SerializeMarkerInfo(mkInfo, writer);
            }

            SerializeSeids.SerializeSeidIndexCache(seidCache, writer);
        }

        public static MarkerInfo[] DeserializeMarkerInfoArray(PlasticBinaryReader reader)
        {
            int numberOfMarkerInfo = reader.ReadInt32();

            if (numberOfMarkerInfo == 0)
            {
                return new MarkerInfo[0];
            }

            List<MarkerInfo> mkInfoList = new List<MarkerInfo>();
            SerializedObjectManager serializedObjectManager =
                new SerializedObjectManager(
                    new Dictionary<SEID, short>(),
                    true,
                    true);

            for(int i = 0; i < numberOfMarkerInfo; i++)
            {
                // The as cast yields null for anything that is not a MarkerInfo, and the Owner
                // pass below skips those entries.
                mkInfoList.Add(serializedObjectManager.DeserializeMarkerInfo(reader) as MarkerInfo);
            }

            MarkerInfo[] mkInfos = mkInfoList.ToArray();

            // The table sits after all markers, so it can only be read once every marker has been
            // read.
            SEID[] seids = SerializeSeids.DeserializeSeidArray(reader);

            foreach (MarkerInfo mk in mkInfos)
            {
                if (mk == null)
                    continue;

                // Each Owner is passed through ResolveSeidField with the table just read,
                // replacing the value the marker was deserialized with.
                mk.Owner = SerializeSeids.ResolveSeidField(mk.Owner, seids);
            }

            return mkInfos;
        }
    }
}
