/*
 * Writes and reads a replication sync status in this order: an Int16 flag (-1 for no status, 0
 * otherwise), the source info, the pending branch list, and last the table of SEIDs that branch
 * owners refer to by Int16 index. One SerializedSyncObjectManager instance must serve the whole
 * message, because writing each branch adds its owner to that instance's SEID cache, and the table
 * can only be written after all branches. Reading mirrors the order, then passes each owner
 * together with the table to ResolveSyncBranchInfoSeid.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Serialization.Replication
{
    public class SerializedReplicationSyncStatus :  SerializationBase
    {   
        private const short NULL_DATA = -1;
        private const short VALID_DATA = 0;

        private Codice.CM.Common.Replication.ReplicationSyncStatus mData = null;

        public SerializedReplicationSyncStatus(
            Codice.CM.Common.Replication.ReplicationSyncStatus data)
        {
            this.mData = data;
        }

        public Codice.CM.Common.Replication.ReplicationSyncStatus Data { get { return mData; } }
          
        public override void Serialize(PlasticBinaryWriter bw)
        {
            int currentTick = System.Environment.TickCount;
            
            if (this.mData == null)
            {
                bw.WriteInt16(NULL_DATA);
                return;
            }
            bw.WriteInt16(VALID_DATA);

            SerializedSyncObjectManager serializator =
                new SerializedSyncObjectManager();

            // The source info is written by its own serializer before the branches and is read
            // back from the same position.
            ReplicationSourceInfoSerializer.SerializeReplicationSourceInfo(
                bw, this.mData.Source);
            
            this.SerializePendingBranches(bw, serializator);
            
            // Must follow SerializePendingBranches, because the cache only holds every owner once
            // all branches have been written.
            serializator.WriteSeids(bw);

            mLog.InfoFormat("ReplicationSyncStatus[Br:{0}] serialized in {1} ms.",
                mData.Branches == null ? 0 : mData.Branches.Count,
                System.Environment.TickCount - currentTick);
        }

        private void SerializePendingBranches(PlasticBinaryWriter bw, 
            SerializedSyncObjectManager serializator)
        {
            if (mData.Branches == null)
            {
                // -1 marks a null list, so the reader can keep Branches null instead of creating
                // an empty list.
                bw.WriteInt32(SerializedSyncObjectManager.COUNT_FOR_NULL_LIST);
                return;
            }

            bw.WriteInt32(this.mData.Branches.Count);

            foreach (Codice.CM.Common.Replication.PendingBranch pendingBr
                in this.mData.Branches)
            {
                serializator.SerializedPendingBranch(pendingBr, bw);
            }
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int currentTick = System.Environment.TickCount;

            // Any flag other than -1 is taken as valid data; a null reader also yields null Data.
            if (br == null || br.ReadInt16() == NULL_DATA)
            {
                this.mData = null;
                return;
            }

            this.mData = new Codice.CM.Common.Replication.ReplicationSyncStatus();

            SerializedSyncObjectManager serializator =
                new SerializedSyncObjectManager();

            this.mData.Source =
                ReplicationSourceInfoSerializer.DeserializeReplicationSourceInfo(br);

            this.DeserializePendingBranches(br, serializator);
        
            // The table comes after the branches in the stream, so owners can only be resolved
            // once all branches are read.
            SEID[] read = serializator.ReadSeids(br);
            this.ResolveSeids(serializator, read);

            mLog.InfoFormat("ReplicationSyncStatus[Br:{0}] deserialized in {1} ms.",
               mData.Branches == null ? 0 : mData.Branches.Count,
               System.Environment.TickCount - currentTick);
        }

        private void DeserializePendingBranches(PlasticBinaryReader br,
            SerializedSyncObjectManager serializator)
        {
            int pendingBranchesCount = br.ReadInt32();
            if (pendingBranchesCount == SerializedSyncObjectManager.COUNT_FOR_NULL_LIST)
                return;

            // Negative counts other than the null marker mean a corrupt stream.
            if (pendingBranchesCount < 0)
                throw new System.IO.InvalidDataException(
                    "Invalid pending branches count: " + pendingBranchesCount);

            this.mData.Branches = new List<Codice.CM.Common.Replication.PendingBranch>();

            for (int i = 0; i < pendingBranchesCount; i++)
            {
                mData.Branches.Add(serializator.DeserializePendingBranch(br));
            }
        }

        private void ResolveSeids(SerializedSyncObjectManager serializator, SEID[] seids)
        {
            if (mData.Branches != null)
            {
                foreach (Codice.CM.Common.Replication.PendingBranch pendingBranch in
                    mData.Branches)
                {
                    // Null entries, written as the null-object marker, have no owner to resolve.
                    if (pendingBranch == null || pendingBranch.Branch == null)
                        continue;

                    serializator.ResolveSyncBranchInfoSeid(pendingBranch.Branch, seids);
                }
            }
        }
    }
}
