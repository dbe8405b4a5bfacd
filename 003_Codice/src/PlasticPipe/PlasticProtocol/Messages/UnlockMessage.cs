/*
 * Asks for locks to be released, sending an Int32 count followed by each lock's item GUID and
 * path, and reads the same pairs back into LockItem objects.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    using System.Collections.Generic;

    using Codice.CM.Common;

    public class UnlockMessage : INetworkMessage
    {
        public LockItem[] Locks;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt32(Locks.Length);
            for (int i = 0; i < Locks.Length; i++)
            {
                Codice.CM.Common.Serialization.SerializedObjectManager.SerializeGUID(Locks[i].ItemGuid, writer);
                writer.WriteString(Locks[i].CmPath);
            }
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            int numOfElements = reader.ReadInt32();
            List<LockItem> locks = new List<LockItem>();
            for (int i = 0; i < numOfElements; i++)
            {
                // C# evaluates arguments left to right, so the GUID is read before the path,
                // matching the write order in Serialize.
                locks.Add(new LockItem(
                    Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeGUID(reader),
                    reader.ReadString()));
            }
            Locks = locks.ToArray();
        }

        public byte Version = 0;
    }
}
