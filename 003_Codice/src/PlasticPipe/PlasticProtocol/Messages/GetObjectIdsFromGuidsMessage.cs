/*
 * Sends a repository identifier with a list of GUIDs. Version zero carries exactly one GUID and no
 * count, while version one puts an Int32 count first. The static helpers branch on the same
 * version byte on both sides, which keeps the two layouts aligned.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetObjectIdsFromGuidsMessage : INetworkMessage
    {
        public RepId RepId;
        public List<System.Guid> Guids;

        public byte Version = (byte)MethodVersionVersion.One;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializeGuids(Guids, Version, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Guids = DeserializeGuids(reader, Version);
        }

        static void SerializeGuids(List<System.Guid> guids, byte version, PlasticBinaryWriter writer)
        {
            // Version zero has room for only one GUID; the assertion states that rule, and only
            // guids[0] is written.
            if (version == (byte)MethodVersionVersion.Zero)
            {
                CmAssert.AssertTrue(guids.Count == 1);
                SerializedObjectManager.SerializeGUID(guids[0], writer);
                return;
            }

            // Example: three GUIDs at version one write the count 3 and then the three GUIDs in
            // list order.
            writer.WriteInt32(guids.Count);
            for (int i = 0; i < guids.Count; i++)
                SerializedObjectManager.SerializeGUID(guids[i], writer);
        }

        static List<System.Guid> DeserializeGuids(PlasticBinaryReader reader, byte version)
        {
            // For version zero a count of one is implied and nothing is read.
            int total = version == (byte)MethodVersionVersion.Zero ?
                1 : reader.ReadInt32();
            // A negative count is rejected with InvalidDataException, and a count of zero gives an
            // empty list.
            if (total < 0)
                throw new System.IO.InvalidDataException("Invalid guid count: " + total);
            List<System.Guid> result = new List<System.Guid>();
            for (int i = 0; i < total; i++)
                result.Add(SerializedObjectManager.DeserializeGUID(reader));

            return result;
        }
    }
}
