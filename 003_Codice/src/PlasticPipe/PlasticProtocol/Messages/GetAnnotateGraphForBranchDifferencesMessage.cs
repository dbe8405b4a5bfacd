/*
 * Carries a request identified by a repository id followed by branch, item and revision ids, all
 * 64-bit. From version 2, the highest accepted response version is written right after the version
 * byte.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetAnnotateGraphForBranchDifferencesMessage : INetworkMessage
    {
        internal RepId RepId;
        
        internal long BranchId;
        internal long ItemId;
        internal long RevId;

        internal byte Version = 2;
        internal byte MaxResponseVersion = 3;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(BranchId);
            writer.WriteInt64(ItemId);
            writer.WriteInt64(RevId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The lower bound passed here is 1, not the 0 used by most of these messages.
            Version = MethodVersion.DeserializeCheckVersion(reader, 1, 2);
            // Version 1 carries no response-version byte, so 0 is assumed.
            MaxResponseVersion = (Version >= 2) ? reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            ItemId = reader.ReadInt64();
            RevId = reader.ReadInt64();
        }
    }
}
