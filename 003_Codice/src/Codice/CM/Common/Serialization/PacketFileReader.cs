/*
 * Reads file-data records from a DataPacket's buffer after the UInt32 record count that
 * DataPacketWriter puts first, and offers static helpers that read or write the same record layout
 * on any stream. Every read goes through DoReadFileData, which parses the fixed header and then
 * skips the payload or hands it to GetData, which picks the empty, plain or encrypted path.
 * ReadOptions decide whether data is read, whether a new array is allocated and whether encrypted
 * bytes without a decryptor must throw. Instance calls advance one record at a time on the
 * reader's own stream.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;

namespace Codice.CM.Common.Serialization
{
    public class PacketFileReader
    {
        public struct FileData
        {
            /// <summary>
            /// Bit 256 of the compression flags marks archived data.
            /// </summary>
            public bool IsArchivedData()
            {
                const short PS_ARCHIVED_MASK = 256;
                return (compression & PS_ARCHIVED_MASK) == PS_ARCHIVED_MASK;
            }

            public long objId;
            public short compression;
            public ulong segment;
            public bool bLastSegment;

            public byte[] Data;
        }

        /// <summary>
        /// Without ReadData only the header is parsed and the payload is skipped; without
        /// AllocateBuffer the caller's Data array receives the bytes.
        /// </summary>
        [Flags]
        internal enum ReadOptions
        {
            None = 0,
            ReadData = 1,
            AllocateBuffer = 2,
            FailOnNotDecryptedData = 4
        };

        internal PacketFileReader(
            DataPacket packet, bool bFailOnNotDecryptedData)
        {
            mPacket = packet;
            mbFailOnNotDecryptedData = bFailOnNotDecryptedData;
            mData = new MemoryStream(mPacket.GetBuffer());
            mReader = new BinaryReader(mData);
            // Skips the record count; reading relies on Eof rather than on that count.
            if (!Eof())
                mReader.ReadUInt32();
        }

        /// <summary>
        /// Reads into the caller's existing Data array with no decryption, so that array must fit
        /// the record.
        /// </summary>
        public static int ReadFileData(BinaryReader reader, ref FileData data)
        {
            return DoReadFileData(
                ref data, reader, null, ReadOptions.ReadData);
        }

        public static FileData ReadFileData(BinaryReader reader)
        {
            FileData resultFileData = new FileData();

            DoReadFileData(ref resultFileData, reader, null,
                ReadOptions.ReadData | ReadOptions.AllocateBuffer);

            return resultFileData;
        }

        public static void WriteFileData(
            FileData data, int dataSize, PlasticBinaryWriter writer)
        {
            WriteFile(
                data.objId, data.compression, data.segment,
                data.bLastSegment, data.Data, dataSize, writer);
        }

        public static void WriteFile(
            long objId, short compression, ulong segment,
            bool bLastSegment, byte[] data, int dataSize, PlasticBinaryWriter writer)
        {
            writer.WriteInt16(FILE_HEADER);
            writer.WriteInt64(objId);
            writer.WriteInt16(compression);
            writer.WriteUInt64(segment);
            writer.WriteBool(bLastSegment);

            // A null array or zero size is stored as a zero length with no bytes following.
            if (data == null || dataSize == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(dataSize);
            writer.WriteBytes(data, 0, dataSize);
        }

        /// <summary>
        /// The fixed part is 25 bytes (2 header, 8 id, 2 flags, 8 segment, 1 flag, 4 length), so a
        /// 100-byte payload record spans 125 bytes; the return is the stored size when skipping,
        /// otherwise the size the data path reports.
        /// </summary>
        internal static int DoReadFileData(
            ref FileData result, BinaryReader reader,
            CryptoDataHandler cryptoHandler, ReadOptions options)
        {
            short header = reader.ReadInt16();
            CmAssert.AssertTrue(header == FILE_HEADER);
            result.objId = reader.ReadInt64();
            result.compression = reader.ReadInt16();
            result.segment = reader.ReadUInt64();
            result.bLastSegment = reader.ReadBoolean();
            int size = reader.ReadInt32();

            if ((options & ReadOptions.ReadData) == 0)
            {
                // Skipping by the stored size keeps the reader aligned on the next record.
                reader.BaseStream.Seek(size, SeekOrigin.Current);
                return size;
            }

            return GetData(ref result, reader, size, cryptoHandler, options);
        }

        static int GetData(
            ref FileData result,
            BinaryReader reader,
            int size,
            CryptoDataHandler cryptoHandler,
            ReadOptions options)
        {
            if (size == 0)
                return GetEmtpyData(ref result, options);

            if (cryptoHandler == null)
                return GetPlainData(ref result, reader, size, options);

            return GetCypheredData(ref result, reader, size, cryptoHandler, options);
        }

        static int GetEmtpyData(ref FileData result, ReadOptions options)
        {
            if (IsReadOptionEnabled(options, ReadOptions.AllocateBuffer))
                result.Data = new byte[0];

            return 0;
        }

        static int GetPlainData(
            ref FileData result, BinaryReader reader, int size, ReadOptions options)
        {
            // Encrypted data on this plain path means no crypto handler was supplied; with
            // FailOnNotDecryptedData this throws instead of returning ciphertext.
            CheckPlainData(ref result, options);

            if (IsReadOptionEnabled(options, ReadOptions.AllocateBuffer))
                result.Data = new byte[size];

            reader.Read(result.Data, 0, size);
            return size;
        }

        static int GetCypheredData(
            ref FileData result, BinaryReader reader,
            int size, CryptoDataHandler cryptHandler, ReadOptions options)
        {
            size = cryptHandler.ReadCypheredData(
                ref result, reader, size,
                IsReadOptionEnabled(options, ReadOptions.AllocateBuffer));

            // Flags are rewritten after reading so they describe the bytes now in result.Data.
            result.compression = cryptHandler.GetCompression(result.compression);
            return size;
        }

        static void CheckPlainData(ref FileData result, ReadOptions options)
        {
            if (!IsReadOptionEnabled(options, ReadOptions.FailOnNotDecryptedData))
                return;

            if (!CryptoDataHandler.IsEncrypted(result.compression))
                return;

            throw new CmException("CANNOT_DECRYPT_DATA", result.objId);
        }

        static bool IsReadOptionEnabled(ReadOptions options, ReadOptions option)
        {
            return (options & option) == option;
        }

        /// <summary>
        /// End is the packet's recorded size, not the buffer length, since a pooled buffer can be
        /// larger.
        /// </summary>
        public bool Eof()
        {
            return mData.Position == mPacket.GetSize();
        }

        /// <summary>
        /// Reads and decrypts (if needed) a file data
        /// </summary>
        public FileData ReadFileData()
        {
            FileData resultFileData = new FileData();
            ReadOptions options = ReadOptions.ReadData | ReadOptions.AllocateBuffer;
            if (mbFailOnNotDecryptedData)
                options |= ReadOptions.FailOnNotDecryptedData;

            DoReadFileData(ref resultFileData, mReader, mPacket.CryptoDataHandler, options);
            return resultFileData;
        }

        public int ReadFileMetadata(ref FileData data)
        {
            return DoReadFileData(ref data, mReader, null, ReadOptions.None);
        }

        /// <summary>
        /// Collects only headers, skipping every payload, then rewinds so the next read starts at
        /// the first record again.
        /// </summary>
        public FileData[] ReadFileMetadatas()
        {
            List<FileData> data = new List<FileData>();

            while (!Eof())
            {
                FileData current = new FileData();
                DoReadFileData(
                    ref current, mReader, mPacket.CryptoDataHandler, ReadOptions.None);

                data.Add(current);
            }

            Reset();
            return data.ToArray();
        }

        /// <summary>
        /// Taken before a read, this is the start of the next record's header.
        /// </summary>
        public int GetCurrentOffset()
        {
            return (int)mData.Position;
        }

        public void CloseRead()
        {
            if (mReader != null)
            {
                mReader.Close();
                mReader = null;
            }

            if (mData != null)
            {
                mData.Close();
                mData = null;
            }
        }

        public void Reset()
        {
            // Start after num packages
            mReader.BaseStream.Seek(MAX_PACKAGES_COUNTER, SeekOrigin.Begin);
        }

        /// <summary>
        /// Uses a separate stream so the current position is untouched, and reports the
        /// last-segment flag of the first record after the count.
        /// </summary>
        public bool BigPacketIsLast()
        {
            MemoryStream mData = new MemoryStream(mPacket.GetBuffer());
            BinaryReader mReader = new BinaryReader(mData);
            mReader.ReadUInt32();
            mReader.ReadInt16();
            mReader.ReadInt64();
            mReader.ReadInt16();
            mReader.ReadInt64();
            bool bLastSegment = mReader.ReadBoolean();
            mReader.Close();
            return bLastSegment;
        }

        /// <summary>
        /// Like the static overload but decrypts when needed; Data must already be large enough for
        /// the output.
        /// </summary>
        public int ReadFileData(ref FileData data)
        {
            ReadOptions options = ReadOptions.ReadData;
            if (mbFailOnNotDecryptedData)
                options |= ReadOptions.FailOnNotDecryptedData;

            return DoReadFileData(ref data, mReader, mPacket.CryptoDataHandler, options);
        }

        const short FILE_HEADER = 1;
        /// <summary>
        /// Byte size of the UInt32 count that Reset skips.
        /// </summary>
        const short MAX_PACKAGES_COUNTER = 4;

        DataPacket mPacket;
        bool mbFailOnNotDecryptedData;
        MemoryStream mData;
        BinaryReader mReader;
    }
}
