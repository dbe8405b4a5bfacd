/*
 * Carries an extended lock request: the repository id, then the lock source encoded according to
 * the version, and from version 3 an options byte.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class LockExtendedItemsMessage : INetworkMessage
    {
        public LockExtendedItemsMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The version is passed into the lock source serializer, so that part's layout also
            // changes with Version.
            ItemHandlerMessagesSerialization.Lock
                .SerializeExtendedLockRepSource(LockSource, Version, writer);

            // Serialize stops here for versions below 3, at the same point where Deserialize
            // stops.
            if (Version < 3)
                return;

            writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 1, 3);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LockSource = ItemHandlerMessagesSerialization.Lock
                .DeserializeExtendedLockRepSource(reader, Version);

            // Versions 1 and 2 end here and leave Options at its default value.
            if (Version < 3)
                return;

            Options = (LockOptions)reader.ReadByte();
        }

        internal byte Version = 3;

        internal RepId RepId;
        internal ExtendedLockRepSource LockSource;
        internal LockOptions Options;
    }
}
