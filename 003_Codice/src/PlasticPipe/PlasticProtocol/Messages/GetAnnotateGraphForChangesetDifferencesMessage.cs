/*
 * Builds the request for an annotate graph over one changeset's differences, identified by a RepId
 * plus changeset, item and revision ids. Version 2 is the default. A version 2 message carries a
 * MaxResponseVersion byte right after the version; a version 1 stream omits it, and Deserialize
 * then sets the field to 0.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

using PlasticPipe;
using PlasticPipe.PlasticProtocol;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetAnnotateGraphForChangesetDifferencesMessage : INetworkMessage
    {
        internal byte Version = 2;
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal long CsetId;
        internal long ItemId;
        internal long RevId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The three ids are all Int64, so their order, CsetId, ItemId and then RevId, must
            // stay the same in Deserialize or the values would be exchanged silently.
            writer.WriteInt64(CsetId);
            writer.WriteInt64(ItemId);
            writer.WriteInt64(RevId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 1, 2);
            MaxResponseVersion = (Version >= 2) ? reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CsetId = reader.ReadInt64();
            ItemId = reader.ReadInt64();
            RevId = reader.ReadInt64();
        }
    }
}
