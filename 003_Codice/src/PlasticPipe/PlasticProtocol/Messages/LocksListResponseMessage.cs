/*
 * Carries a list of LockInfo records whose wire layout depends on Version. Each lock starts with
 * item GUID, path, SEID data and workspace name; version 1 and later add repository, item, branch
 * and revision ids, status and UTC ticks, and version 3 adds the workspace GUID as its own field.
 * Before version 3 the workspace GUID travels inside the name, so Serialize folds it in and
 * Deserialize splits it back out through TryGetWkIdFromWkName.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class LocksListResponseMessage : INetworkMessage
    {
        public byte Version = 3;

        public List<LockInfo> Locks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt32(Locks.Count);

            for (int i = 0; i < Locks.Count; ++i)
            {
                // Below version 3 there is no separate GUID field, so the GUID is folded into the
                // name string here.
                string lockWkName = Version < 3 ?
                    ItemHandlerMessagesSerialization.Lock.AppendWkIdToName(
                        Locks[i].WkName, Locks[i].WkGuid) :
                    Locks[i].WkName;

                SerializedObjectManager.SerializeGUID(Locks[i].ItemGuid, writer);
                writer.WriteString(Locks[i].CmPath);
                writer.WriteString(Locks[i].SEIDData);
                writer.WriteString(lockWkName);

                if (Version == 0)
                    continue;

                SerializedObjectManager.SerializeRepId(Locks[i].RepId, writer);
                writer.WriteInt64(Locks[i].ItemId);
                writer.WriteInt64(Locks[i].DestinationBranchId);
                writer.WriteInt64(Locks[i].DestinationRevisionId);
                writer.WriteInt64(Locks[i].HolderBranchId);
                writer.WriteInt64(Locks[i].HolderRevisionId);
                writer.WriteByte((byte)Locks[i].Status);
                writer.WriteInt64(Locks[i].UtcTicks);

                // Versions 1 and 2 stop here; only version 3 writes the trailing workspace GUID,
                // which the reader expects right after UtcTicks.
                if (Version < 3)
                    continue;

                SerializedObjectManager.SerializeGUID(Locks[i].WkGuid, writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 3);
            int lockCount = reader.ReadInt32();
            Locks = new List<LockInfo>();
            for (int i = 0; i < lockCount; ++i)
            {
                Guid itemGUID = SerializedObjectManager.DeserializeGUID(reader);
                string cmPath = reader.ReadString();
                string ownerSID = reader.ReadString();
                string lockWkName = reader.ReadString();
                // A version 0 message ends each lock after the name, so these are the values such
                // a lock gets for everything else: -1 ids and ticks, RepId.Invalid, status Locked
                // and an empty workspace GUID.
                RepId repId = RepId.Invalid;
                long itemId = -1;
                long destinationBranchId = -1;
                long destinationRevisionId = -1;
                long holderBranchId = -1;
                long holderRevisionId = -1;
                long utcTicks = -1;
                LockInfo.LockStatus status = LockInfo.LockStatus.Locked;
                Guid lockWkGuid = Guid.Empty;

                if (Version != 0)
                {
                    repId = SerializedObjectManager.DeserializeRepId(reader);
                    itemId = reader.ReadInt64();
                    destinationBranchId = reader.ReadInt64();
                    destinationRevisionId = reader.ReadInt64();
                    holderBranchId = reader.ReadInt64();
                    holderRevisionId = reader.ReadInt64();
                    status = (LockInfo.LockStatus)reader.ReadByte();
                    utcTicks = reader.ReadInt64();
                }

                string lockCleanWkName;
                // Below version 3 a name that does not split cleanly is kept as it is, and
                // lockWkGuid is then Guid.Empty because the failed try assigns it.
                if (Version < 3 &&
                    TryGetWkIdFromWkName(lockWkName, out lockCleanWkName, out lockWkGuid))
                    lockWkName = lockCleanWkName;

                if (Version >= 3)
                    lockWkGuid = SerializedObjectManager.DeserializeGUID(reader);

                Locks.Add(new LockInfo(repId, itemId, itemGUID, destinationBranchId,
                    destinationRevisionId,
                    holderBranchId, holderRevisionId, status,
                    cmPath, ownerSID, lockWkName, lockWkGuid, utcTicks));
            }
        }

        /// <summary>
        /// Accepts only a name of the form name:guid. Split drops empty pieces, so "wk:" followed
        /// by a valid GUID yields two parts and succeeds, while a name with its own colon, such as
        /// "a:b:" followed by a GUID, yields three parts and fails, leaving the caller with the
        /// unsplit name.
        /// </summary>
        private static bool TryGetWkIdFromWkName(
            string lockWkName,
            out string cleanWkName,
            out Guid wkGuid)
        {
            string[] splittedMonikers = lockWkName.Split(
                new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);

            if (splittedMonikers.Length == 2 &&
                Guid.TryParse(splittedMonikers[1], out wkGuid))
            {
                cleanWkName = splittedMonikers[0];
                return true;
            }

            cleanWkName = null;
            wkGuid = Guid.Empty;

            return false;
        }
    }
}
