/*
 * Streams one blob at a time to a FileUploader, in fragments of at most
 * BaseServices.MAX_FRAGMET_SIZE bytes. Each fragment carries its segment index and a last-segment
 * flag. Data comes from the import file at the blob's recorded offset, or in test modes from
 * random bytes or a randomly chosen file in a directory. Flush returns the hashes gathered by the
 * FileUploader. Any failure during a blob cancels the uploader and rethrows.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.Client.BaseCommands.Import;
using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.Client.BaseCommands.FastImport
{
    class ImportFileUploader
    {
        internal ImportFileUploader(
            ImportFileReader reader,
            bool madeUpData,
            string directoryData,
            FileUploader uploader)
        {
            mReader = reader;
            mbMadeUpData = madeUpData;
            mDirectoryData = directoryData;
            mUploader = uploader;
        }

        internal void UploadBlob(Blob blob, long newRevId, EnumRevisionType revType,
            HashAlgorithmType hashAlgorithmType,
            EnumCompressionType compressionType)
        {
            try
            {
                // A hash is computed only when the blob has no hash yet.
                UploadBlob(blob, newRevId, revType, hashAlgorithmType, compressionType,
                    blob.Hash.IsEmpty);
            }
            catch (Exception)
            {
                mUploader.Cancel();
                throw;
            }
        }

        internal List<HashInfo> Flush()
        {
            return mUploader.Flush();
        }

        void UploadBlob(Blob blob, long newRevId, EnumRevisionType revType,
            HashAlgorithmType hashAlgorithmType,
            EnumCompressionType compressionType,
            bool bCalculateHash)
        {
            ulong nSegments = 0;

            bool bBinary = (revType != EnumRevisionType.enTextFile);

            ObjectDataInfoWithSize objectDataInfo = null;

            long readerRestorePos = mReader.StartBlobRead(blob);

            HashProvider hashProvider = null;

            try
            {
                // NOTE: to test the madeUpData in a import process where only the size of the file
                // is required. We need this, for example, to test the performance of the indexer.
                // Probably, in a more efficient way... Also, the madeUpData is simple
                if (mbMadeUpData)
                    blob.Size = 1000;

                string fileDataPath = null;
                // In directory mode the blob's size becomes that of a randomly picked file, which
                // is later read in place of the import data.
                if (!mbMadeUpData && mDirectoryData != null && mDirectoryData != string.Empty)
                {
                    fileDataPath = mReader.GetFileDataPath(mDirectoryData);
                    blob.Size = new FileInfo(fileDataPath).Length;
                }

                hashProvider = bCalculateHash ?
                    new HashProvider(hashAlgorithmType, blob.Size) : null;

                // With fragment size F and a blob of 2.5F bytes, segments 0 and 1 take F bytes
                // each. Segment 2 satisfies 2F + F >= Size, takes 0.5F and is marked last. A
                // zero-size blob sends a single empty last segment.
                do
                {
                    objectDataInfo = new ObjectDataInfoWithSize();
                    objectDataInfo.bBinary = bBinary;
                    objectDataInfo.CompressionType = compressionType;
                    objectDataInfo.bLastSegment = false;

                    int fragmentSize = (int)BaseServices.MAX_FRAGMET_SIZE;

                    long remainingData = (long)nSegments * fragmentSize;

                    if (remainingData + fragmentSize >= blob.Size)
                    {
                        // Last fragment
                        objectDataInfo.bLastSegment = true;
                        fragmentSize = (int)(blob.Size - remainingData);
                    }

                    // Reutilizo un objeto del pool.
                    int iReadFileTime = System.Environment.TickCount;

                    objectDataInfo.Data = FlexibleBufferPool.Shared.TakeBuffer(fragmentSize, READER_WAIT_TIME);
                    // The source may return fewer bytes than requested, so Length records what was
                    // actually read.
                    objectDataInfo.Length = ReadData(fragmentSize, fileDataPath, objectDataInfo.Data);

                    // We need to convert the single-byte data to double-byte
                    if (revType == EnumRevisionType.enSymLink)
                    {
                        // The ASCII text is re-encoded as UTF-16, which doubles its byte count. A
                        // larger pooled buffer is therefore taken when the current one is too
                        // small.
                        char[] chars = System.Text.Encoding.ASCII.GetChars(
                            objectDataInfo.Data, 0, objectDataInfo.Length);

                        int numOfBytes = System.Text.Encoding.Unicode.GetByteCount(chars);

                        // Get a bigger buffer
                        if (objectDataInfo.Data.Length < numOfBytes)
                        {
                            FlexibleBufferPool.Shared.ReturnBuffer(objectDataInfo.Data);
                            objectDataInfo.Data = null;
                            objectDataInfo.Data = FlexibleBufferPool.Shared.TakeBuffer(
                                numOfBytes, READER_WAIT_TIME);
                        }

                        objectDataInfo.Length = System.Text.Encoding.Unicode.GetBytes(
                            chars, 0, chars.Length, objectDataInfo.Data, 0);
                    }

                    StatTimer.UpdateTimer(
                        StatTimer.KnownTimers.timerReadFile, iReadFileTime);

                    mUploader.UploadObjectDataInfo(
                        newRevId,
                        objectDataInfo,
                        nSegments,
                        hashProvider,
                        0);

                    nSegments++;
                } while (!objectDataInfo.bLastSegment);
            }
            catch
            {
                // Returns the in-flight fragment's buffer to the pool and disposes the hash
                // provider before rethrowing.
                if (objectDataInfo != null)
                {
                    FlexibleBufferPool.Shared.ReturnBuffer(objectDataInfo.Data);
                    objectDataInfo.Data = null;
                }

                if (hashProvider != null)
                {
                    hashProvider.Dispose();
                    hashProvider = null;
                }

                throw;
            }
            finally
            {
                // Restores the reader's stream position so that parsing continues after the blob,
                // whether or not the upload succeeded.
                mReader.EndBlobRead(readerRestorePos);
            }
        }

        /// <summary>
        /// Picks the data source in the same precedence UploadBlob uses: random data first, then a
        /// whole directory file, then the import stream at its current position.
        /// </summary>
        int ReadData(int fragmentSize, string fileDataPath, byte[] data)
        {
            // NOTE: same as above
            if (mbMadeUpData)
                return mReader.MadeUpRandomData(data);

            // NOTE: read file data
            if (!string.IsNullOrEmpty(mDirectoryData))
                return mReader.ReadFileData(fileDataPath, data);

            return mReader.ReadBlobFragment(fragmentSize, data);
        }

        readonly ImportFileReader mReader;
        readonly bool mbMadeUpData;
        readonly string mDirectoryData;

        readonly FileUploader mUploader;

        const int READER_WAIT_TIME = 66000;
    }
}
