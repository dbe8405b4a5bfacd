/*
 * Wraps a list of branch heads for the binary replication stream, writing an Int32 count followed
 * by each head through a SerializedSyncObjectManager, and reading them back the same way. A count
 * of -1 stands for a null list. Each read or write is timed with Environment.TickCount and logged.
 */
using System.Collections.Generic;

using Codice.CM.Common.Replication;

namespace Codice.CM.Common.Serialization.Replication
{
    public class SerializedBranchesHeads : SerializationBase
    {
        private List<BranchHead> mData = null;

        public SerializedBranchesHeads(List<BranchHead> data)
        {
            mData = data;
        }

        public List<BranchHead> Data { get { return mData; } }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            int currentTick = System.Environment.TickCount;
            SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();
            SerializeBranchesHeads(bw, serializator);

            mLog.InfoFormat("BranchesHeads[{0}] serialized in {1} ms.",
                mData == null ? 0 : mData.Count,
                System.Environment.TickCount - currentTick);
        }

        private void SerializeBranchesHeads(
            PlasticBinaryWriter bw, SerializedSyncObjectManager serializator)
        {
            if (mData == null)
            {
                // -1 lets the reader tell a null list from an empty one, which writes 0.
                bw.WriteInt32(-1);
                return;
            }

            bw.WriteInt32(mData.Count);

            foreach (BranchHead brHead in mData)
            {
                serializator.SerializedBranchHead(brHead, bw);
            }
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            int currentTick = System.Environment.TickCount;

            try
            {
                // A null reader leaves Data unchanged.
                if (br == null)
                    return;

                SerializedSyncObjectManager serializator = new SerializedSyncObjectManager();
                DeserializeBranchesHeads(br, serializator);
            }
            catch (System.Exception ex)
            {
                // Logs the error and then rethrows the original exception. The finally block still
                // logs the count and elapsed time, whether reading succeeded, failed or returned
                // early on a null reader.
                mLog.ErrorFormat("Error deserializing SerializedBranchesHeads. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
            finally
            {
                mLog.InfoFormat("BranchesHeads[{0}] deserialized in {1} ms.",
                    mData == null ? 0 : mData.Count,
                    System.Environment.TickCount - currentTick);
            }
        }

        private void DeserializeBranchesHeads(
            PlasticBinaryReader br, SerializedSyncObjectManager serializator)
        {
            int count = br.ReadInt32();

            mLog.DebugFormat("DeserializeBranchesHeads. Count = {0}", count);

            if (count == -1)
                return;

            // Any negative count other than the -1 marker means a corrupt stream.
            if (count < 0)
                throw new System.IO.InvalidDataException(
                    "Invalid branch heads count: " + count);

            mData = new List<BranchHead>();
            for (int i = 0; i < count; i++)
            {
                // An entry can be null when the writer stored the null-object marker for it.
                mData.Add(serializator.DeserializeBranchHead(br));
            }
        }
    }
}
