/*
 * Writes and reads a request holding two GUID lists, Branches and NewBranches, after an Int16 flag
 * where -1 means no request and 0 means one follows. Each list goes through
 * SerializedSyncObjectManager, so a null list stays null across the round trip instead of turning
 * into an empty one. Only GUIDs are written, so unlike the response no SEID table follows.
 */
using System;

namespace Codice.CM.Common.Serialization.Replication
{
    public class SerializedSyncNewObjectsInfoRequest : SerializationBase
    {
        private const short NULL_DATA = -1;
        private const short VALID_DATA = 0;

        private Codice.CM.Common.Replication.SyncNewObjectsInfoRequest mData = null;

        public SerializedSyncNewObjectsInfoRequest(
            Codice.CM.Common.Replication.SyncNewObjectsInfoRequest data)
        {
            mData = data;
        }

        public Codice.CM.Common.Replication.SyncNewObjectsInfoRequest Data { get { return mData; } }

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

            serializator.SerializedGuids(mData.Branches, bw);

            // Order matters: the reader takes the first list as Branches and the second as
            // NewBranches.
            serializator.SerializedGuids(mData.NewBranches, bw);

            mLog.InfoFormat("SyncNewObjectsInfoRequest[Brs:{0} NewBrs:{1}] serialized in {2} ms.",
                mData.Branches == null ? 0 : mData.Branches.Count,
                mData.NewBranches == null ? 0 : mData.NewBranches.Count,
                System.Environment.TickCount - currentTick);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int currentTick = System.Environment.TickCount;

            // A null reader or the -1 flag yields null Data; any other flag value is read as a
            // request.
            if (br == null || br.ReadInt16() == NULL_DATA)
            {
                mData = null;
                return;
            }

            mData = new Codice.CM.Common.Replication.SyncNewObjectsInfoRequest();

            SerializedSyncObjectManager serializator =
                new SerializedSyncObjectManager();

            mData.Branches = serializator.DeserializeGuids(br);

            mData.NewBranches = serializator.DeserializeGuids(br);

            mLog.InfoFormat("SyncNewObjectsInfoRequest[Brs:{0} NewBrs:{1}] deserialized in {2} ms.",
                mData.Branches == null ? 0 : mData.Branches.Count,
                mData.NewBranches == null ? 0 : mData.NewBranches.Count,
                System.Environment.TickCount - currentTick);
        }
    }
}
