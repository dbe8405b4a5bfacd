/*
 * Holds one packet buffer that is either filled by a DataPacketWriter or read by a
 * PacketFileReader, with an optional CryptoDataHandler used by both. The size field doubles as a
 * state, -1 while a writer is active and the byte count otherwise, so GetWriter and GetReader
 * assert on it. Buffers taken from the shared pool are tracked so that only those are returned by
 * ReleaseBuffer or the finalizer; arrays passed in by callers are not returned to the pool.
 */
using System;
using System.IO;
using Codice.Utils.Buffers;

// We are treating "M" as 1024 * 1024 bytes (4Mb => 4mb => 4 * 1024 * 1024)

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Content of a packet (with or without file data) to be sent.
    /// </summary>
    public class DataPacket
    {
        const int IOStatsSeed = 2097151;
        const int MaxPacketSizeInMB = 4;
        const int MaxPacketSizeInBytes = MaxPacketSizeInMB * 1024 * 1024;
        static object syncLock = new object();

        static byte[] mIOStatsRandomBuffer;

        public DataPacket()
        {
        }

        internal CryptoDataHandler CryptoDataHandler { get { return mCryptoDataHandler; } }

        /// <summary>
        /// Passing two nulls removes crypto handling, so readers and writers then treat data as
        /// plain.
        /// </summary>
        public void SetCryptoInfo(
            IDataDecryptor decryptor,
            IDataEncryptor encryptor)
        {
            if (decryptor == null && encryptor == null)
            {
                mCryptoDataHandler = null;
                return;
            }

            mCryptoDataHandler = new CryptoDataHandler(decryptor, encryptor);
        }

        public void EnableFailOnNotDecryptedData()
        {
            mbFailOnNotDecryptedData = true;
        }

        public void DisableFailOnNotDecryptedData()
        {
            mbFailOnNotDecryptedData = false;
        }

        public PacketFileReader GetReader()
        {
            CmAssert.AssertTrue(mSize > -1);
            return new PacketFileReader(this, mbFailOnNotDecryptedData);
        }

        /// <summary>
        /// Takes a 5 MiB pooled buffer if none is present and marks the packet as being written
        /// until DataPacketWriter.EndWrite sets the real size.
        /// </summary>
        public DataPacketWriter GetWriter()
        {
            CmAssert.AssertTrue(mSize != -1);

            AllocateBuffer();
            mSize = -1;
            return new DataPacketWriter(this);
        }

        public byte[] GetBuffer()
        {
            return mBuffer;
        }

        public void ReleaseBuffer()
        {
            if (mBufferAllocated)
            {
                FlexibleBufferPool.Shared.ReturnBuffer(mBuffer);
                mBuffer = null;
                mBufferAllocated = false;
            }
        }

        public static DataPacket FromBuffer(byte[] buffer)
        {
            DataPacket packet = new DataPacket();
            packet.mBuffer = buffer;
            packet.mSize = buffer.Length;
            return packet;
        }

        /// <summary>
        /// Returns any pooled buffer first, because the new array is not tracked as pooled.
        /// </summary>
        public void InitFromBuffer(byte[] buffer)
        {
            ReleaseBuffer();
            mBuffer = buffer;
            mSize = buffer.Length;
        }

        /// <summary>
        /// Expects an Int32 length followed by that many bytes; a length that is negative or larger
        /// than the buffer throws before the payload is read.
        /// </summary>
        public void InitFromReader(PlasticBinaryReader reader)
        {
            AllocateBuffer();
            int size = reader.ReadInt32();
            if (size < 0 || size > mBuffer.Length)
                throw new InvalidDataException(
                    string.Format("Invalid data packet size: {0}", size));

            mSize = size;
            // A network stream answers a read with what has arrived so far.
            reader.BaseStream.ReadExactly(mBuffer, 0, size);
        }

        internal bool IsWriting() { return mSize == -1; }

        public long GetSize()
        {
            return mSize;
        }

        internal void SetSize(long size)
        {
            mSize = size;
        }

        void AllocateBuffer()
        {
            if (mBuffer != null)
                return;
            mBufferAllocated = true;

            mBuffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                5 * 1024 * 1024);
        }

        /// <summary>
        /// Returns a packet of sizeMBytes pseudo-random mebibytes, or an empty one outside 0 to 4.
        /// The 4 MiB source is built once under a lock with a fixed seed, so its content repeats
        /// across runs; size 4 shares that array, while 2 gets a fresh 2,097,152-byte copy of its
        /// prefix.
        /// </summary>
        public static DataPacket GetIOStatsDataPacket(int sizeMBytes)
        {
            if (sizeMBytes < 0 || sizeMBytes > DataPacket.MaxPacketSizeInMB)
                return FromBuffer(new byte[0]);

            lock (syncLock)
            {
                if (mIOStatsRandomBuffer == null)
                    mIOStatsRandomBuffer = InitIOStatsDataPacket();
            }

            if (sizeMBytes == MaxPacketSizeInMB)
                return FromBuffer(mIOStatsRandomBuffer);

            byte[] ret = new byte[sizeMBytes * 1024 * 1024];

            // We need to pass the size in bytes to Copy
            System.Array.Copy(mIOStatsRandomBuffer, ret, ret.Length);

            return FromBuffer(ret);
        }

        static byte[] InitIOStatsDataPacket()
        {
            byte[] ret = new byte[MaxPacketSizeInBytes];

            System.Random rand = new System.Random(DataPacket.IOStatsSeed);
            rand.NextBytes(ret);

            return ret;
        }

        ~DataPacket()
        {
            ReleaseBuffer();
        }

        CryptoDataHandler mCryptoDataHandler;
        byte[] mBuffer = null;
        long mSize = 0;
        bool mBufferAllocated = false;
        bool mbFailOnNotDecryptedData = false;
    }
}
