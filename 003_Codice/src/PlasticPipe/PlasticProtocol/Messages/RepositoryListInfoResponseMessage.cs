/*
 * Returns an array of repositories with a compact owner encoding. Each entry is written in full
 * except its owner, which becomes a 16-bit index into a SEID table that builds up across the loop.
 * That table is written once, after the last entry. Deserialize first reads the entries with
 * placeholder owners made from those indexes, then reads the table and replaces each placeholder.
 * For this to work, the table must follow the final entry.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using System.Collections.Generic;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RepositoryListInfoResponseMessage : INetworkMessage
    {
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializeRepositoryInfoArray(RepInfoArray, Version, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            RepInfoArray = DeserializeRepositoryInfoArray(Version, reader);
        }

        static void SerializeRepositoryInfoArray(
            RepositoryInfo[] repInfos, byte version, PlasticBinaryWriter writer)
        {
            // An empty array is sent as just a zero count with no SEID table. The reader also
            // stops at zero, so the two sides stay in step.
            if (repInfos.Length == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(repInfos.Length);

            // One dictionary is shared by every entry. All owners are therefore indexed through
            // the same cache, and the table is written once after the loop.
            Dictionary<SEID, short> alreadySerializedSeids = new Dictionary<SEID, short>();

            foreach (RepositoryInfo repInfo in repInfos)
            {
                SerializedObjectManager.SerializeRepId(repInfo.Id, writer);
                writer.WriteString(repInfo.Name);

                // A null internal server name goes out as an empty string, so the receiver gets ""
                // rather than null.
                string internalServerName = repInfo.GetInternalServerName();
                if (internalServerName == null)
                {
                    writer.WriteString(string.Empty);
                }
                else
                {
                    writer.WriteString(internalServerName);
                }

                SerializedObjectManager.SerializeGUID(repInfo.GUID, writer);
                writer.WriteInt16(SerializeSeids.GetOrAddSeidIndexFromCache(
                    repInfo.Owner, alreadySerializedSeids));

                // Version 0 has no repository type byte, so the entry ends here.
                if (version == 0)
                    continue;

                writer.WriteByte((byte)repInfo.Type);
            }
            
            // Written after all entries, because each owner index above points into this table.
            SerializeSeids.SerializeSeidIndexCache(alreadySerializedSeids, writer);
        }

        static RepositoryInfo[] DeserializeRepositoryInfoArray(
            byte version, PlasticBinaryReader reader )
        {
            // A null reader yields an empty array instead of an exception.
            if (reader == null)
            {
                return new RepositoryInfo[0];
            }

            int repCount = reader.ReadInt32();

            // A zero count returns at once, without reading a SEID table, matching the writer.
            if (repCount == 0)
            {
                return new RepositoryInfo[0];
            }

            RepositoryInfo[] repInfos = new RepositoryInfo[repCount];
            for (int i = 0; i < repCount; i++)
            {
                RepId repId = SerializedObjectManager.DeserializeRepId(reader);
                string repName = reader.ReadString();
                string internalServerName = reader.ReadString();
                System.Guid guid = SerializedObjectManager.DeserializeGUID(reader);
                // The owner is only an index at this point. It is replaced by the real SEID once
                // the table has been read.
                SEID owner = new SEID(reader.ReadInt16().ToString(), false);

                // Version 0 carries no type byte, so type value 1 is used for every entry.
                RepositoryType repType = 
                    (RepositoryType)(version == 0 ? (byte)1 : reader.ReadByte());

                repInfos[i] = new RepositoryInfo(repId, repName, internalServerName, guid, repType, owner);
            }

            SEID[] deserializedSeids = SerializeSeids.DeserializeSeidArray(reader);
            foreach (RepositoryInfo repInfo in repInfos)
            {
                if (repInfo == null)
                {
                    continue;
                }

                // Swaps each placeholder index for the matching SEID from the table read just
                // above.
                repInfo.Owner = SerializeSeids.ResolveSeidField(repInfo.Owner, deserializedSeids);
            }

            return repInfos;
        }
        public RepositoryInfo[] RepInfoArray;
        public byte Version = 0;
    }
}
