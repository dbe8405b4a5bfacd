/*
 * Writes and reads the response to a new-objects info request: an Int16 flag (-1 for none, 0
 * otherwise), the Branches list of SyncBranchInfo, the NewBranches list of NewSyncBranchInfo, and
 * then the SEID table. Each list is an Int32 count, -1 for null, followed by its entries. A single
 * SerializedSyncObjectManager is shared across the message, because writing each branch records
 * its owner in that instance's SEID cache, which WriteSeids emits at the end. On reading, owners
 * are built from their written indexes, and ResolveSeids then pairs them with the table read after
 * both lists.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Serialization.Replication
{
    public class SerializedSyncNewObjectsInfoResponse : SerializationBase
    {
        private const short NULL_DATA = -1;
        private const short VALID_DATA = 0;

        private Codice.CM.Common.Replication.SyncNewObjectsInfoResponse mData = null;

        public SerializedSyncNewObjectsInfoResponse(
            Codice.CM.Common.Replication.SyncNewObjectsInfoResponse data)
        {
            mData = data;
        }

        public Codice.CM.Common.Replication.SyncNewObjectsInfoResponse Data { get { return mData; } }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            int currentTick = System.Environment.TickCount;

            if (mData == null)
            {
                bw.WriteInt16(NULL_DATA);
                return;
            }
            bw.WriteInt16(VALID_DATA);

            SerializedSyncObjectManager serializator =
                new SerializedSyncObjectManager();

            // Both lists must be written before WriteSeids, since every branch in either list adds
            // its owner to the cache.
            SerializeBranches(bw, serializator);
            SerializeNewBranches(bw, serializator);
            
            serializator.WriteSeids(bw);

            mLog.InfoFormat("SyncNewObjectsInfoResponse[Br:{0} NewBrs:{1}] serialized in {2} ms.",
                mData.Branches == null ? 0 : mData.Branches.Count,
                mData.NewBranches == null ? 0 : mData.NewBranches.Count,
                System.Environment.TickCount - currentTick);
        }

        private void SerializeBranches(PlasticBinaryWriter bw, 
            SerializedSyncObjectManager serializator)
        {
            if (mData.Branches == null)
            {
                // -1 lets the reader keep Branches null instead of building an empty list.
                bw.WriteInt32(SerializedSyncObjectManager.COUNT_FOR_NULL_LIST);
                return;
            }

            // A count of 0 writes an empty list, which reads back as an empty list, not null.
            bw.WriteInt32(this.mData.Branches.Count);

            foreach (Codice.CM.Common.Replication.SyncBranchInfo syncBrInfo
                in this.mData.Branches)
            {
                serializator.SerializedSyncBranchInfo(syncBrInfo, bw);
            }
        }

        private void SerializeNewBranches(PlasticBinaryWriter bw, 
            SerializedSyncObjectManager serializator)
        {
            if (mData.NewBranches == null)
            {
                bw.WriteInt32(SerializedSyncObjectManager.COUNT_FOR_NULL_LIST);
                return;
            }

            bw.WriteInt32(this.mData.NewBranches.Count);

            foreach (Codice.CM.Common.Replication.NewSyncBranchInfo newSyncBrInfo
                in this.mData.NewBranches)
            {
                // Null entries, or entries with a null Branch, are written as the null-object
                // marker alone.
                serializator.SerializedNewSyncBranchInfo(newSyncBrInfo, bw);
            }
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int currentTick = System.Environment.TickCount;

            // A null reader or the -1 flag yields null Data; any other flag is read as a response.
            if (br == null || br.ReadInt16() == NULL_DATA)
            {
                this.mData = null;
                return;
            }

            this.mData = 
                new Codice.CM.Common.Replication.SyncNewObjectsInfoResponse();

            SerializedSyncObjectManager serializator =
                new SerializedSyncObjectManager();

            // Same order as writing: Branches, NewBranches, then the SEID table. Reading out of
            // order would misread every later field.
            this.DeserializeBranches(br, serializator);
            this.DeserializeNewBranches(br, serializator);
        
            SEID[] read = serializator.ReadSeids(br);
            this.ResolveSeids(serializator, read);

            mLog.InfoFormat("SyncNewObjectsInfoResponse[Br:{0} NewBrs:{1}] deserialized in {2} ms.",
                mData.Branches == null ? 0 : mData.Branches.Count,
                mData.NewBranches == null ? 0 : mData.NewBranches.Count,
                System.Environment.TickCount - currentTick);
        }

        private void DeserializeBranches(PlasticBinaryReader br,
            SerializedSyncObjectManager serializator)
        {
            int count = br.ReadInt32();
            if (count == SerializedSyncObjectManager.COUNT_FOR_NULL_LIST)
                return;

            // Negative counts other than the -1 marker mean a corrupt stream.
            if (count < 0)
                throw new System.IO.InvalidDataException(
                    "Invalid branches count: " + count);

            this.mData.Branches = 
                new List<Codice.CM.Common.Replication.SyncBranchInfo>();

            for (int i = 0; i < count; i++)
            {
                // Entries written as the null-object marker come back as null.
                mData.Branches.Add(serializator.DeserializeSyncBranchInfo(br));
            }
        }

        private void DeserializeNewBranches(PlasticBinaryReader br,
            SerializedSyncObjectManager serializator)
        {
            // NewBranches follows Branches directly and uses the same count convention.
            int count = br.ReadInt32();
            if (count == SerializedSyncObjectManager.COUNT_FOR_NULL_LIST)
                return;

            if (count < 0)
                throw new System.IO.InvalidDataException(
                    "Invalid new branches count: " + count);

            this.mData.NewBranches =
                new List<Codice.CM.Common.Replication.NewSyncBranchInfo>();

            for (int i = 0; i < count; i++)
            {
                mData.NewBranches.Add(serializator.DeserializeNewSyncBranchInfo(br));
            }
        }

        /// <summary>
        /// Runs after the SEID table is read. Null entries, and new-branch entries with no Branch,
        /// are skipped because there is no owner to resolve.
        /// </summary>
        private void ResolveSeids(SerializedSyncObjectManager serializator, SEID[] seids)
        {
            if (mData.Branches != null)
            {
                foreach (Codice.CM.Common.Replication.SyncBranchInfo syncBranch in
                    mData.Branches)
                {
                    if (syncBranch == null)
                        continue;

                    serializator.ResolveSyncBranchInfoSeid(syncBranch, seids);
                }
            }

            if (mData.NewBranches != null)
            {
                foreach (Codice.CM.Common.Replication.NewSyncBranchInfo syncNewBranch in
                    mData.NewBranches)
                {
                    if (syncNewBranch == null || syncNewBranch.Branch == null)
                        continue;

                    // A new branch's owner lives on its inner SyncBranchInfo, so that is what gets
                    // resolved.
                    serializator.ResolveSyncBranchInfoSeid(syncNewBranch.Branch, seids);
                }
            }
        }
    }
}
