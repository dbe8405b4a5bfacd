/*
 * Carries a repository id and a lock source for the lock call that is marked obsolete in favor of
 * LockExtendedItemsMessage. It has a single version, 1.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    [Obsolete("LockItems call is deprected. Please use LockExtendedItems instead.")]
    class LockItemsMessage : INetworkMessage
    {
        public LockItemsMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            ItemHandlerMessagesSerialization.Lock.SerializeLockRepSource(LockSource, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // The version check is specific to version 1, matching the default value of Version.
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            LockSource = ItemHandlerMessagesSerialization.Lock.DeserializeLockRepSource(reader);
        }

        internal byte Version = 1;

        internal RepId RepId;
        /// <summary>
        /// Encoded by the non-extended lock serializer, unlike the source in
        /// LockExtendedItemsMessage.
        /// </summary>
        internal LockRepSource LockSource;
    }
}
