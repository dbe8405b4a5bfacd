/*
 * Sends a repository id followed by two count-prefixed lists of 64-bit values, base changesets
 * first and heads second, and reads them back in that order into new lists.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class GetUnlinkedFromBaseChangesetMessage : INetworkMessage
    {
        public GetUnlinkedFromBaseChangesetMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            // For example, BaseCsets [5, 7] and Heads [9] go out as 2, 5, 7, 1, 9 after the
            // repository id.
            writer.WriteInt32(BaseCsets.Count);
            for(int i = 0; i < BaseCsets.Count; ++i)
            {
                writer.WriteInt64(BaseCsets[i]);
            }

            writer.WriteInt32(Heads.Count);
            for (int i = 0; i < Heads.Count; ++i)
            {
                writer.WriteInt64(Heads[i]);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            int numItems = reader.ReadInt32();
            // A negative count throws before any element is read; zero yields an empty list.
            if (numItems < 0)
                throw new ArgumentOutOfRangeException("numItems");
            BaseCsets = new List<long>();
            
            for(int i = 0; i < numItems; ++i)
            {
                BaseCsets.Add(reader.ReadInt64());
            }

            // The same counter is reused for the second list, which is checked the same way.
            numItems = reader.ReadInt32();
            if (numItems < 0)
                throw new ArgumentOutOfRangeException("numItems");
            Heads = new List<long>();

            for (int i = 0; i < numItems; ++i)
            {
                Heads.Add(reader.ReadInt64());
            }
        }

        internal byte Version = 0;
        internal RepId RepId;
        internal IList<long> BaseCsets;
        internal IList<long> Heads;
    }
}
