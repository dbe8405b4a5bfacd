/*
 * Carries a request to edit locks on repository items, with a layout that grows by version.
 * Version 1 writes a legacy string where later versions put the branch id. Version 2 adds the lock
 * type byte, and version 3 adds the workspace guid. Serialize and Deserialize stop at the same
 * points, so each version reads exactly what was written.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    class EditLockedItemsMessage : INetworkMessage
    {
        public EditLockedItemsMessage()
        {
        }

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Version 1 writes an empty string in the branch slot, so BranchId is not sent.
            if (Version == 1)
                writer.WriteString(string.Empty);
            else
                writer.WriteInt64(BranchId);
            ItemHandlerMessagesSerialization.Lock.SerializeLockRepItemArray(
                LockItems, writer);

            if (Version == 1)
                return;

            writer.WriteByte((byte)EditLockType);

            if (Version == 2)
                return;

            SerializedObjectManager.SerializeGUID(WorkspaceGuid, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 1, 3);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            if (Version == 1)
                reader.ReadString();  // parentBranch (legacy)
            else
                BranchId = reader.ReadInt64();
            LockItems = ItemHandlerMessagesSerialization.Lock.DeserializeLockRepItemArray(reader);

            if (Version == 1)
            {
                // Version 1 carries no lock type, so the reader sets UnlockLegacy itself.
                EditLockType = EditLockType.UnlockLegacy;
                return;
            }

            EditLockType = (EditLockType)reader.ReadByte();

            if (Version == 2)
                return;

            WorkspaceGuid = SerializedObjectManager.DeserializeGUID(reader);
        }

        internal byte Version = 3;

        internal RepId RepId;

        internal LockRepItem[] LockItems;
        internal EditLockType EditLockType;
        internal Guid WorkspaceGuid;
        /// <summary>
        /// Defaults to -1 and keeps that value when a version-1 message is read.
        /// </summary>
        public long BranchId = -1;
    }
}
