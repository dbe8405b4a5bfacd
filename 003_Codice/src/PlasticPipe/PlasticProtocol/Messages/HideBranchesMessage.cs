/*
 * Asks to hide a set of branches in a repository. The message is the version byte, the RepId, a
 * count, and that many Int64 branch ids. Serialize treats a null list as empty. Deserialize
 * rejects a negative count and otherwise always builds a fresh list.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class HideBranchesMessage : INetworkMessage
    {
        public byte Version = 0;
        public RepId RepId;

        public System.Collections.Generic.List<long> BranchIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Null and empty both write 0 and nothing after it. A list of two ids writes 2
            // followed by the two ids.
            writer.WriteInt32(BranchIds == null ? 0 : BranchIds.Count);
            if (BranchIds == null || BranchIds.Count == 0)
                return;

            foreach (long branchId in BranchIds)
                writer.WriteInt64(branchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            int count = reader.ReadInt32();
            // The count is checked before the list is built, so a corrupt negative count raises
            // InvalidDataException instead of quietly producing an empty list.
            if (count < 0)
                throw new System.IO.InvalidDataException("Invalid branch count: " + count);
            BranchIds = new System.Collections.Generic.List<long>();
            for (int i = 0; i < count; i++)
                BranchIds.Add(reader.ReadInt64());
        }
    }
}
