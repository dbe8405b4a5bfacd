/*
 * Sends an array of GUIDs as a version byte of 0, an Int32 count, then each GUID through
 * SerializedObjectManager. Deserialize collects them in a list and converts it to an array.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GuidArrayResponseMessage : INetworkMessage
    {
        /// <summary>
        /// Must be non-null before Serialize, because Length is read directly.
        /// </summary>
        internal Guid[] GUIDs;
        internal byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteInt32(GUIDs.Length);

            for (int i = 0; i < GUIDs.Length; i++)
            {
                SerializedObjectManager.SerializeGUID(GUIDs[i], writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int GUIDsCount = reader.ReadInt32();

            // A count of 0 gives an empty array, not null.
            List<Guid> guids = new List<Guid>();
            for (int i = 0; i < GUIDsCount; i++)
            {
                guids.Add(SerializedObjectManager.DeserializeGUID(reader));
            }
            GUIDs = guids.ToArray();
        }
    }
}
