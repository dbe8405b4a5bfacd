/*
 * Builds and consumes the data section of a replication package file. ReplicateCreatePackage reads
 * the revision list from a package's metadata and appends an Int64 count of non-directory
 * revisions to the end of the file. It then downloads revision data from the server in
 * size-limited batches and appends each returned packet as an Int32 length followed by the packet
 * bytes. ReplicateImportPackage reads the same section back: it skips the metadata, reads the
 * count, and uploads each stored packet under a replication transaction. ReplicateObjectDataStorer
 * holds the packet framing both sides share, and both package classes report progress and honour a
 * cancel flag kept under a lock.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Client.Differences.Merge;
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Interfaces;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common.GameUI;
using Codice.Client.Common.Threading;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Writes one package's data section; mLock guards the cancel flag and progress counters, while
    /// mWriteLock serialises the appends to the package file.
    /// </summary>
    internal class ReplicateCreatePackage
    {
        internal ReplicateCreatePackage(
            RepositoryInfo repInfo, ICmdNotifier notifier)
        {
            mNotifier = notifier;
            mRepInfo  = repInfo;
        }

        /// <summary>
        /// Delegates fetching the remote package to PackageIO under the given transaction; no state
        /// of this instance is touched.
        /// </summary>
        internal void DownloadRemotePackage(Guid trId, IReplicationHandler repHandler, string packageName)
        {
            PackageIO.DownloadRemotePackage(trId, repHandler, packageName, null);
        }

        internal void DownloadData(string packageName)
        {
            // Captures the caller's call context so ThreadDownloadAndWrite can install it before
            // talking to the server.
            mContext = CmCallContext.Current.Get();
            mWaitDataWrite.Reset();

            // The metadata reader is closed before the file is reopened for writing, so the whole
            // revision list is read first.
            BasePackageReader packageReader = new BasePackageReader(packageName);
            System.Collections.IList revInfos = packageReader.GetRevisions();
            packageReader.Close();

            System.IO.FileStream stream = new System.IO.FileStream
                (packageName, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite);
            // Data goes after the existing metadata, which is why the file is opened ReadWrite and
            // positioned at its end.
            stream.Seek(0, System.IO.SeekOrigin.End);
            mWriter = new PlasticBinaryWriter(stream);

            try
            {
                mItemHandler = CmConnection.Get().GetItemHandler(mRepInfo.Server);

                System.Collections.Generic.List<RevisionInfo> revs = null;
                long currentSize = 0;
                mTotalRevs = GetRevisionCount(revInfos);
                // This count is what ReplicateImportPackage.SendData reads first and uses as the
                // divisor for its percentages.
                mWriter.WriteInt64(mTotalRevs);

                foreach (RevisionInfo revInfo in revInfos)
                {
                    if (IsCancelled())
                        return;

                    if (revInfo.Type == EnumRevisionType.enDirectory)
                        continue;

                    // A pending batch is flushed when adding this revision would pass the fragment
                    // limit. With a limit of 8 and sizes 3, 4, 5, the first two form one batch (7)
                    // and 5 starts a new one. A revision larger than the limit is still added to
                    // an empty batch, so it is downloaded alone, by segments.
                    if (currentSize + revInfo.Size > BaseServices.MAX_FRAGMET_SIZE)
                    {
                        if (revs != null)
                        {
                            List<RevisionInfo> current = revs;
                            ThreadDownloadAndWrite(current);
                            revs = null;
                            currentSize = 0;
                        }
                    }

                    if (revs == null)
                        revs = new System.Collections.Generic.List<RevisionInfo>();

                    currentSize += revInfo.Size;
                    revs.Add(revInfo);
                }

                // Flushes the last partial batch; revs stays null only when every revision was a
                // directory.
                if (revs != null)
                    ThreadDownloadAndWrite(revs);

                // With no non-directory revisions no batch runs and nothing would set the event,
                // so the wait is skipped. Otherwise the AutoResetEvent keeps the signal set by the
                // last batch until this WaitOne consumes it.
                if (mTotalRevs > 0)
                    mWaitDataWrite.WaitOne();
            }
            finally
            {
                // The event is closed and nulled here, so an instance supports a single
                // DownloadData call; a second call would fail at Reset.
                mWaitDataWrite.Close();
                mWaitDataWrite = null;
                stream.Close();

                // A cancel, including the one raised when the server returns no data for a
                // revision, removes the half-written package file.
                if (IsCancelled())
                {
                    System.IO.File.Delete(packageName);
                }
            }
        }

        /// <summary>
        /// Counts the non-directory revisions, the same ones the batching loop sends, so the
        /// progress total matches the number of UpdateSaveDataStatus calls.
        /// </summary>
        static long GetRevisionCount(System.Collections.IList revInfos)
        {
            long total = 0;

            foreach (RevisionInfo revInfo in revInfos)
            {
                if (revInfo.Type != EnumRevisionType.enDirectory)
                    total += 1;
            }

            return total;
        }

        void ThreadDownloadAndWrite(object param)
        {
            // Installs the context captured in DownloadData before any server call.
            CmCallContext.Current.Set(mContext);

            try
            {
                if (System.Threading.Thread.CurrentThread.Name == null)
                {
                    System.Threading.Thread.CurrentThread.Name =
                        "Download and write " + System.Threading.Thread.CurrentThread.GetHashCode().ToString();
                }

                System.Collections.Generic.List<RevisionInfo> revs = (System.Collections.Generic.List<RevisionInfo>) param;

                // A one-revision batch is fetched segment by segment, so a revision above the
                // fragment limit is never requested whole; larger batches come in one request.
                if (revs.Count > 1)
                {
                    DownloadMultipleRevisions(revs);
                }
                else
                {
                    DownloadSingleRevision(revs[0]);
                }

                bool bWriteFinished = false;

                lock (mLock)
                {
                    // Completion is signalled only once the written count reaches the total, that
                    // is after the last batch.
                    bWriteFinished = (mRevsWritten == mTotalRevs);
                }

                if (bWriteFinished)
                    mWaitDataWrite.Set();
            }
            catch (Exception e)
            {
                mNotifier.NotifyError(
                    "Error: " + CM.Common.Localization.GetCorrectExceptionMessage(e.Message));

                // The event is set on failure too, so a waiting DownloadData is not left blocked,
                // and the exception goes on to the caller.
                mWaitDataWrite.Set();

                throw e;
            }
        }

        /// <summary>
        /// Builds parallel arrays with one entry per revision, each asking for enData at segment 0,
        /// and fetches them all in a single packet.
        /// </summary>
        void DownloadMultipleRevisions(System.Collections.Generic.List<RevisionInfo> revs)
        {
            long[] revIds = new long[revs.Count];
            EnumDataType[] dataTypes = new EnumDataType[revs.Count];
            ulong[] segments = new ulong[revs.Count];

            for (int i = 0; i < revs.Count; i++)
            {
                revIds[i] = revs[i].Id;
                dataTypes[i] = EnumDataType.enData;
                segments[i] = 0;
            }

            DataPacket packet = mItemHandler.GetObjectsData(mRepInfo.Id, revIds, dataTypes, segments);

            try
            {
                // Missing data cancels the whole package, which makes DownloadData delete the
                // file.
                if (!CheckContainsData(revs, packet))
                {
                    Cancel();
                    throw new CmException("ERROR_PACKAGE_FROM_NODATA_REPO");
                }

                WriteObjectData(packet);

                for (int i = 0; i < revs.Count; i++)
                    UpdateSaveDataStatus();
            }
            finally
            {
                if (packet != null) packet.ReleaseBuffer();
            }
        }

        void DownloadSingleRevision(RevisionInfo revInfo)
        {
            DataPacket packet;
            ulong nSegment = 0;
            bool bLastSegment = false;

            // Requests segments 0, 1, 2 and so on, writing each as its own framed packet, until a
            // null packet or one whose reader reports the last segment.
            do
            {
                packet = mItemHandler.GetObjectData(
                    mRepInfo.Id, revInfo.Id, EnumDataType.enData, nSegment);

                try
                {
                    if (!CheckContainsData(
                        new System.Collections.Generic.List<RevisionInfo>() {revInfo}, packet))
                    {
                        Cancel();
                        throw new CmException("ERROR_PACKAGE_FROM_NODATA_REPO");
                    }

                    WriteObjectData(packet);
                    nSegment++;

                    bLastSegment = packet == null || packet.GetReader().BigPacketIsLast();
                }
                finally
                {
                    if (packet != null) packet.ReleaseBuffer();
                }
            } while (!bLastSegment);

            // Progress counts the revision once, after all of its segments.
            UpdateSaveDataStatus();
        }

        /// <summary>
        /// Accepts the packet when its metadata entry count equals the revision count. Otherwise
        /// each revision with non-zero size must have its Id among the entries' objIds; zero-size
        /// revisions may be absent. E.g. revisions of sizes 0 and 5 with one entry for the second
        /// pass.
        /// </summary>
        static bool CheckContainsData(
            System.Collections.Generic.List<RevisionInfo> revs, DataPacket packet)
        {
            PacketFileReader reader = packet.GetReader();
            PacketFileReader.FileData[] revDatas = reader.ReadFileMetadatas();

            if (revs.Count == revDatas.Length)
                return true;

            System.Collections.Generic.Dictionary<long, object> infos =
                new System.Collections.Generic.Dictionary<long, object>();

            foreach (PacketFileReader.FileData revData in revDatas)
                infos[revData.objId] = null;

            foreach (RevisionInfo revInfo in revs)
            {
                if (revInfo.Size == 0 || infos.ContainsKey(revInfo.Id))
                    continue;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Integer division: with 250 revisions the 25th write gives 2500/250 = 10, which is
        /// reported; the 26th also gives 10 and is skipped because mLastPercent already holds 10.
        /// Only multiples of 10 are reported.
        /// </summary>
        void UpdateSaveDataStatus()
        {
            long percent = 0;

            lock (mLock)
            {
                mRevsWritten++;
                percent = (int)((mRevsWritten * 100) / mTotalRevs);
            }

            if (mNotifier != null &&
                percent % 10 == 0 &&
                mLastPercent != percent)
            {
                mNotifier.NotifyMessage("");
                mNotifier.NotifyMessage(string.Format("Revs: {0} %", percent));
            }

            lock (mLock)
            {
                mLastPercent = percent;
            }
        }

        /// <summary>
        /// Returns -1 until the first revision has been written.
        /// </summary>
        internal long GetProgress()
        {
            lock (mLock)
            {
                return mLastPercent;
            }
        }

        /// <summary>
        /// Holds the write lock for the whole packet so two packets never interleave in the file.
        /// </summary>
        void WriteObjectData(DataPacket packet)
        {
            lock (mWriteLock)
            {
                ReplicateObjectDataStorer.WriteDataPacket(mWriter, packet);
            }
        }

        internal void Cancel()
        {
            lock (mLock)
            {
                mbIsCancelled = true;
            }
        }

        bool IsCancelled()
        {
            lock (mLock)
            {
                return mbIsCancelled;
            }
        }

        IItemHandler mItemHandler;

        ICmdNotifier mNotifier;
        RepositoryInfo mRepInfo;

        CmCallContext mContext;
        long mTotalRevs = 0;
        long mRevsWritten = 0;

        bool mbIsCancelled = false;

        PlasticBinaryWriter mWriter;

        long mLastPercent = -1;

        System.Threading.AutoResetEvent mWaitDataWrite =
            new System.Threading.AutoResetEvent(false);

        object mLock = new object();
        object mWriteLock = new object();
    }

    /// <summary>
    /// Reads a package's data section and uploads it packet by packet under one replication
    /// transaction.
    /// </summary>
    internal class ReplicateImportPackage
    {
        internal ReplicateImportPackage(
            RepositoryInfo repInfo, IReplicationHandler replHandler, ICmdNotifier notifier)
        {
            mNotifier = notifier;
            mRepInfo  = repInfo;
            mReplHandler = replHandler;
        }

        internal void SendData(Guid trId, string packageName)
        {
            BasePackageReader packageReader = new BasePackageReader(packageName);

            uint metadataSize = packageReader.GetPackageMetadataSize();
            packageReader.Close();

            System.IO.FileStream stream = new System.IO.FileStream(
                packageName, System.IO.FileMode.Open, System.IO.FileAccess.Read);

            // Skips the metadata so the next read is the Int64 revision count written by
            // ReplicateCreatePackage.
            stream.Position = metadataSize;

            PlasticBinaryReader reader = new PlasticBinaryReader(stream);

            try
            {
                mTotalRevs = reader.ReadInt64();

                ReplicateUploader data = new ReplicateUploader(
                    mRepInfo.Id, mReplHandler, trId);

                int i = 0;

                while(CanRead(reader))
                {
                    // Cancel is checked between packets; the loop stops but the file is still
                    // closed in the finally block.
                    if (IsCancelled())
                    {
                        break;
                    }

                    uint nFileNo;

                    DataPacket packet = ReplicateObjectDataStorer.ReadDataPacket(
                        reader, stream, out nFileNo);

                    try
                    {
                        // nFileNo is the file count stored at the start of each packet, so i sums
                        // the counts of all packets read so far.
                        i += (int)nFileNo;
                        data.Upload(packet);
                        NotifyWrite(i);
                    }
                    finally
                    {
                        if (packet != null) packet.ReleaseBuffer();
                    }
                }
            }
            finally
            {
                reader.Close();
                stream.Close();
            }
        }

        internal void Close()
        {
        }

        /// <summary>
        /// PeekByte returns -1 at end of stream; a failing peek is logged and treated as the end of
        /// data.
        /// </summary>
        static bool CanRead(PlasticBinaryReader reader)
        {
            try
            {
                return reader.PeekByte() != -1;
            }
            catch (Exception ex)
            {
                mLog.InfoFormat("PeekByte failed: {0}", ex.Message);
                return false;
            }
        }

        void NotifyWrite(long i)
        {
            // A zero total counts as 100 percent, avoiding a division by zero. Only multiples of
            // 25 that differ from the last value are reported, e.g. 10 of 40 revisions gives 25.
            long percent = (mTotalRevs == 0) ? 100 : (i*100)/mTotalRevs;

            if (mNotifier != null && percent % 25 == 0 &&
                mLastPercent != percent)
                mNotifier.NotifyMessage(string.Format("Revs: {0} %", percent));

            lock (mLock)
            {
                mLastPercent = percent;
            }
        }

        internal long GetProgress()
        {
            lock (mLock)
            {
                return mLastPercent;
            }
        }

        internal void Cancel()
        {
            lock (mLock)
            {
                mbIsCancelled = true;
            }
        }

        bool IsCancelled()
        {
            lock (mLock)
            {
                return mbIsCancelled;
            }
        }

        /// <summary>
        /// Binds repository id, handler and transaction id once, so each upload needs only the
        /// packet.
        /// </summary>
        class ReplicateUploader
        {
            Codice.CM.Common.RepId mRepId;
            IReplicationHandler mReplHandler;
            Guid mTrId;

            internal ReplicateUploader(CM.Common.RepId repId,
                IReplicationHandler replHandler, Guid trId)
            {
                mRepId = repId;
                mReplHandler = replHandler;
                mTrId = trId;
            }

            internal void Upload(DataPacket packet)
            {
                mReplHandler.ReplicationSetObjectData(mTrId, mRepId, packet, true);
            }
        }

        RepositoryInfo mRepInfo;
        long mTotalRevs = 0;
        bool mbIsCancelled = false;
        object mLock = new object();
        long mLastPercent = -1;
        ICmdNotifier mNotifier;
        IReplicationHandler mReplHandler;

        static readonly ILog mLog = LogManager.GetLogger("ReplicateImportPackage");
    }

    /// <summary>
    /// Length-prefixed framing shared by package writing and reading: each record is an Int32 size
    /// followed by that many bytes.
    /// </summary>
    public class ReplicateObjectDataStorer
    {
        public static void WriteObjectData(
            PlasticBinaryWriter writer,
            long objId,
            ObjectDataInfo data,
            short segment)
        {
            // Null data, or data without a buffer, writes nothing.
            if (data == null || data.Data == null)
                return;

            // Counts the fields after the size prefix: 4 + 2 + 8 + 2 + 2 + 1 + 4 = 23 bytes, as
            // sizeof(bool) is 1 in C#. With 100 data bytes the prefix written is 123.
            int baseSize = sizeof(System.UInt32) +
                    sizeof(System.Int16) + // this is the struct version
                    sizeof(System.Int64) + // objid
                    sizeof(System.Int16) + // compression
                    sizeof(System.Int16) + // segment
                    sizeof(System.Boolean) +
                    sizeof(System.Int32);

            int nObjSize = baseSize + data.Data.Length;

            writer.WriteInt32(nObjSize);
            // This UInt32 after the size is the file count that ReadDataPacket returns as fileNo;
            // one object is written here.
            writer.WriteUInt32(1);

            writer.WriteInt16(1); // version
            writer.WriteInt64(objId);
            writer.WriteInt16((short)data.CompressionType);
            writer.WriteInt16(segment);
            writer.WriteBool(data.bLastSegment);

            writer.WriteInt32(data.Data.Length);
            writer.WriteBytes(data.Data);
        }

        public static void WriteDataPacket(
            PlasticBinaryWriter writer,
            DataPacket packet)
        {
            if (packet == null)
                return;

            byte[] packetBuf = packet.GetBuffer();
            // Writes the packet's size and then exactly that many bytes of its buffer; a null
            // packet writes nothing.
            writer.WriteInt32((int)packet.GetSize());

            writer.WriteBytes(packetBuf, 0, (int)(packet.GetSize()));
        }

        public static DataPacket ReadDataPacket(
            PlasticBinaryReader reader,
            System.IO.Stream st,
            out UInt32 fileNo)
        {
            Int32 size = reader.ReadInt32();
            fileNo = reader.ReadUInt32();

            // Steps back over the file count just read, so the stream sits at the start of the
            // packet body, which begins with that count.
            st.Seek(-1 * sizeof(System.Int32), System.IO.SeekOrigin.Current);

            // Rejects sizes too small to hold the file count or larger than the bytes left, so a
            // corrupt size fails here instead of reading past the file.
            if (size < sizeof(System.UInt32) || size > st.Length - st.Position)
            {
                throw new System.IO.InvalidDataException(string.Format(
                    "Invalid data packet size in package: {0}", size));
            }

            byte[] buffer = new byte[size];
            reader.Read(buffer, 0, size);

            return DataPacket.FromBuffer(buffer);
        }
    }
}
