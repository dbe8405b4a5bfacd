/*
 * Writes file-data records into a DataPacket's buffer behind a UInt32 record count. The count is
 * written as 0 on construction and patched by EndWrite, which also stores the final size in the
 * packet, so EndWrite must run before the packet is read. Each record is an Int16 header of 1,
 * Int64 object id, Int16 compression flags, UInt64 segment, a last-segment flag and an Int32
 * length with the data, matching what PacketFileReader reads.
 */
using System;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    public class DataPacketWriter
    {
        internal DataPacketWriter(DataPacket packet)
        {
            mPacket = packet;
            mData = new MemoryStream(mPacket.GetBuffer());
            mWriter = new PlasticBinaryWriter(mData);
            mWriter.WriteUInt32(mCount);
        }

        public void WriteData(
            long fidobj, short compression, ulong segment, bool bLast, byte[] data)
        {
            WriteData(fidobj, compression, segment, bLast, data, data.Length);
        }

        public void WriteData(
            long fidobj, short compression, ulong segment, bool bLast, byte[] data, int dataLen)
        {
            mCount++;
            mWriter.WriteInt16(FILE_HEADER);
            mWriter.WriteInt64(fidobj);
            WriteCompression(compression);
            mWriter.WriteUInt64(segment);
            mWriter.WriteBool(bLast);

            // Empty data is written as a zero length even when crypto is set, so no encryption
            // step runs.
            if (dataLen == 0)
            {
                mWriter.WriteInt32(0);
                return;
            }

            if (mPacket.CryptoDataHandler == null)
            {
                mWriter.WriteInt32(dataLen);
                mWriter.WriteBytes(data, 0, dataLen);
                return;
            }

            mPacket.CryptoDataHandler.WriteCypheredData(
                fidobj, data, dataLen, compression, mWriter);
        }

        /// <summary>
        /// With crypto set, the stored flags are rewritten to describe the bytes that
        /// WriteCypheredData emits.
        /// </summary>
        void WriteCompression(short compression)
        {
            if (mPacket.CryptoDataHandler == null)
            {
                mWriter.WriteInt16(compression);
                return;
            }

            mWriter.WriteInt16(mPacket.CryptoDataHandler.GetCompression(compression));
        }

        /// <summary>
        /// Copies an already formatted record as-is and counts it as one entry.
        /// </summary>
        public void WriteData(byte[] fileBlob, int len)
        {
            mCount++;
            mWriter.WriteBytes(fileBlob, 0, len);
        }

        public void EndWrite()
        {
            if (mData == null)
                return;

            float mbSent = mData.Position / 1024f / 1024f;
            mMbSent += mbSent;

            log.DebugFormat(
                "{0:f2} Mb in {1} ms. Total sent {2:f2} Mb",
                mbSent, Environment.TickCount - mIni, mMbSent);

            // Records the bytes used before seeking back to patch the count at offset 0.
            mPacket.SetSize(mData.Position);

            mWriter.Seek(0, SeekOrigin.Begin);
            mWriter.WriteUInt32(mCount);

            mWriter.Close();
            mWriter = null;

            mData.Close();
            mData = null;
        }

        public long GetSize()
        {
            return mData == null ? mPacket.GetSize() : mData.Position;
        }

        public bool IsEmpty()
        {
            return mCount == 0;
        }

        /// <summary>
        /// offset is where a record's Int16 header starts; the id sits right after it.
        /// </summary>
        public static void OverwriteObjectIdFromDataOffset(
            long newId, int offset, PlasticBinaryWriter writer)
        {
            // Set offset to the objectid position: 2 bytes (Int16) are header
            writer.Seek(offset + FILE_HEADER_SIZE, SeekOrigin.Begin);
            writer.WriteInt64(newId);
        }

        const short FILE_HEADER = 1;
        const short FILE_HEADER_SIZE = 2;

        static readonly ILog log = LogManager.GetLogger("DataPacket");
        DataPacket mPacket;
        MemoryStream mData = null;
        PlasticBinaryWriter mWriter = null;
        int mIni = Environment.TickCount;

        uint mCount = 0;

        /// <summary>
        /// Static, so it accumulates the megabytes sent by all writers in the process.
        /// </summary>
        static float mMbSent = 0.0f;
    }
}
