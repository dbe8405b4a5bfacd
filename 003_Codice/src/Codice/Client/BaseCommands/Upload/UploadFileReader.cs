/*
 * Runs reader threads that take files from the pending queue and read each one into pooled buffers
 * in fragments of at most MAX_FRAGMET_SIZE bytes. Fragments that still need hashing, and every
 * first segment, go to the hasher's queue; the rest go straight to the compressors. A symbolic
 * link becomes one fragment holding its encoded target text. Any failure is recorded in the shared
 * progress, which stops the pipeline, and each thread marks itself finished on exit.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Checkin;
using Codice.Client.Common;
using Codice.Utils.Buffers;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Upload
{
    internal class UploadFileReader
    {
        /// <summary>
        /// Unlike the compressor and uploader stages, the reader count comes from the caller.
        /// </summary>
        internal static UploadFileReader Build(
            int numReaders,
            CompressionFilter compressionFilter,
            HashAlgorithmFilter hashAlgorithmFilter,
            UploadReaderQueue pendingToReadFiles,
            FragmentQueue readFragments,
            FragmentQueue hashedFragments,
            FileUploadProgress progress)
        {
            FileUploaderLogger.Log.InfoFormat("Using {0} upload readers", numReaders);

            UploadFileReader reader = new UploadFileReader(numReaders, compressionFilter,
                hashAlgorithmFilter, pendingToReadFiles,
                readFragments, hashedFragments, progress);

            for (int i = 0; i < numReaders; i++)
                ThreadPool.QueueUserWorkItem(reader.FileReaderThread);

            return reader;
        }

        /// <summary>
        /// When a file's hash is wanted, its fragments share one HashProvider, so all of them pass
        /// through the hasher. Without a hash only segment 0 goes there, which lets the hasher
        /// record an empty hash for that file. Later segments go straight to hashedFragments.
        /// </summary>
        internal static void EnqueueFragment(UploadFragment fragment,
                                             FragmentQueue readFragments,
                                             FragmentQueue hashedFragments)
        {
            if ((fragment.Segment == 0) || (fragment.HashProvider != null))
            {
                readFragments.Enqueue(fragment);
                return;
            }

            hashedFragments.Enqueue(fragment);
        }

        internal void WaitForThreadsFinish()
        {
            mReadersBarrier.WaitForThreadsFinish();
        }

        private UploadFileReader(
            int numReaders,
            CompressionFilter compressionFilter,
            HashAlgorithmFilter hashAlgorithmFilter,
            UploadReaderQueue pendingToReadFiles,
            FragmentQueue readFragments,
            FragmentQueue hashedFragments,
            FileUploadProgress progress)
        {
            mReadersBarrier = new RunningThreadsBarrier(numReaders);

            mCompressionFilter = compressionFilter;
            mHashAlgorithmFilter = hashAlgorithmFilter;

            mPendingToReadFiles = pendingToReadFiles;
            mReadFragments = readFragments;
            mHashedFragments = hashedFragments;

            mProgress = progress;
        }

        private void FileReaderThread(object state)
        {
            try
            {
                UploadFileInfo fileInfo;
                // Dequeue blocks until a file arrives. It returns null once the queue is finished
                // and empty, or once it is disabled.
                while ((fileInfo = mPendingToReadFiles.Dequeue()) != null)
                {
                    if (mProgress.IsCancelled())
                    {
                        break;
                    }

                    // Links are handled as links only when symlink support is on. Otherwise they
                    // go through UploadFile like any other entry.
                    if (SymlinkSupport.IsUnixOrEnabled() &&
                        fileInfo.RevType == EnumRevisionType.enSymLink)
                    {
                        UploadLink(fileInfo);

                        continue;
                    }

                    UploadFile(fileInfo);
                }
            }
            catch (Exception ex)
            {
                FileUploaderLogger.Log.ErrorFormat("Error reading files: {0}. {1}", ex.Message, ex.StackTrace);
                mProgress.SetError(ex);
            }
            finally
            {
                mReadersBarrier.AddFinishedThread();
                CmCallContext.Current.Clean();
            }
        }

        /// <summary>
        /// Reads the link target, normalizes it for the server and sends it as one final,
        /// non-binary ZLib fragment at segment 0.
        /// </summary>
        private void UploadLink(UploadFileInfo fileInfo)
        {
            string linkTarget = Codice.Client.Common.Platform.GetSymlinkTarget(fileInfo.Path);

            // A null target becomes a CmException, so the thread's catch block records it.
            if (linkTarget == null)
                throw new CmException("CANT_RETRIEVE_SYMLINK_TARGET", fileInfo.Path);

            linkTarget = BaseServices.Symlink.NormalizeTargetForServer(linkTarget);

            ObjectDataInfoWithSize linkData = new ObjectDataInfoWithSize();
            linkData.bBinary = false;
            linkData.bLastSegment = true;
            linkData.CompressionType = EnumCompressionType.ZLib;

            HashProvider linkHasher = null;
            try
            {
                int updateTimerTimeStamp = Environment.TickCount;

                // The target is encoded as UTF-8 for GitSha1Oid hashing and as UTF-16
                // (Encoding.Unicode) otherwise. The bytes hashed and stored therefore depend on
                // the hash algorithm.
                Encoding encoding = mHashAlgorithmFilter.HashAlgorithm
                    == HashAlgorithmType.GitSha1Oid ?
                    Encoding.UTF8 : Encoding.Unicode;

                linkData.Data = FlexibleBufferPool.Shared.TakeBuffer(encoding.GetByteCount(linkTarget), READER_WAIT_TIME);
                linkData.Length = encoding.GetBytes(linkTarget, 0, linkTarget.Length, linkData.Data, linkData.Length);

                // The hasher is sized with the encoded length, not the file size, because the
                // stored content is the encoded target.
                linkHasher = (fileInfo.bCalculateHash) ? new HashProvider(
                    mHashAlgorithmFilter.HashAlgorithm,
                    linkData.Length) : null;

                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerReadFile,
                    updateTimerTimeStamp);

                UploadFragment fragment = new UploadFragment(
                    fileInfo.NewRevId, fileInfo.Path,
                    fileInfo.FileSize, linkData, linkHasher, 0);

                EnqueueFragment(fragment,
                    mReadFragments, mHashedFragments);
            }
            catch
            {
                // Returns the buffer and disposes the hasher, then rethrows so FileReaderThread
                // records the error.
                FlexibleBufferPool.Shared.ReturnBuffer(linkData.Data);
                linkData.Data = null;
                if (linkHasher != null)
                    linkHasher.Dispose();

                throw;
            }
        }

        /// <summary>
        /// Opens the file for reading while still letting others read and write it, then creates
        /// one fragment per segment. All of a file's fragments share one HashProvider sized with
        /// the file size.
        /// </summary>
        private void UploadFile(UploadFileInfo fileInfo)
        {
            bool bIsBinary = fileInfo.RevType != EnumRevisionType.enTextFile;
            EnumCompressionType compType = GetCompressionType(fileInfo.Path);

            HashAlgorithmType hashAlgorithmType = mHashAlgorithmFilter.GetHashAlgorithmType(fileInfo.Path);

            HashProvider hasher = (fileInfo.bCalculateHash) ? new HashProvider(
                hashAlgorithmType, fileInfo.FileSize) : null;

            FileStream stream = null;
            ObjectDataInfoWithSize dataInfo = null;
            try
            {
                int updateTimerTimeStamp = Environment.TickCount;

                // An empty file yields a single final fragment with an empty array, and the file
                // is never opened.
                if (fileInfo.FileSize == 0)
                {
                    dataInfo = new ObjectDataInfoWithSize();
                    dataInfo.bBinary = bIsBinary;
                    dataInfo.CompressionType = compType;
                    dataInfo.bLastSegment = true;
                    dataInfo.Data = new byte[0];
                    dataInfo.Length = 0;

                    UploadFragment emptyFileFragment = new UploadFragment(
                        fileInfo.NewRevId, fileInfo.Path,
                        fileInfo.FileSize, dataInfo, hasher, 0);

                    EnqueueFragment(emptyFileFragment,
                                    mReadFragments,
                                    mHashedFragments);
                    return;
                }

                stream = new FileStream(
                    fileInfo.Path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite);

                StatTimer.UpdateTimer(StatTimer.KnownTimers.timerReadFile, updateTimerTimeStamp);

                ulong segment = 0;
                do
                {
                    dataInfo = new ObjectDataInfoWithSize();
                    dataInfo.bBinary = bIsBinary;
                    dataInfo.CompressionType = compType;
                    dataInfo.bLastSegment = false;

                    updateTimerTimeStamp = Environment.TickCount;

                    int readLength = (int)BaseServices.MAX_FRAGMET_SIZE;

                    // The last segment is the one that reaches the end of the stream. For example,
                    // a file of 2.5 × MAX_FRAGMET_SIZE is read as MAX, MAX and 0.5 × MAX. A file
                    // of exactly 2 × MAX gives two full segments and no empty third one.
                    if (stream.Position + BaseServices.MAX_FRAGMET_SIZE >= stream.Length)
                    {
                        readLength = (int)(stream.Length - stream.Position);
                        dataInfo.bLastSegment = true;
                    }

                    dataInfo.Data = FlexibleBufferPool.Shared.TakeBuffer(readLength, READER_WAIT_TIME);
                    // Length holds the count Read actually returned, which can be less than
                    // readLength.
                    dataInfo.Length = stream.Read(dataInfo.Data, 0, readLength);

                    StatTimer.UpdateTimer(StatTimer.KnownTimers.timerReadFile, updateTimerTimeStamp);

                    UploadFragment fragment = new UploadFragment(
                        fileInfo.NewRevId, fileInfo.Path,
                        fileInfo.FileSize, dataInfo, hasher, segment);

                    EnqueueFragment(fragment,
                                    mReadFragments,
                                    mHashedFragments);

                    // Segment numbers start at 0 and rise by one per fragment of the file.
                    segment++;
                } while (!dataInfo.bLastSegment);
            }
            catch
            {
                // Releases the buffer of the most recent fragment created and the shared hasher,
                // then rethrows.
                if (dataInfo != null)
                {
                    FlexibleBufferPool.Shared.ReturnBuffer(dataInfo.Data);
                    dataInfo.Data = null;
                }
                if (hasher != null)
                    hasher.Dispose();

                throw;
            }
            finally
            {
                // The stream is closed on every path, including the empty-file return where it was
                // never opened.
                if (stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// Also times the filter lookup under timerGetCompressType.
        /// </summary>
        private EnumCompressionType GetCompressionType(string path)
        {
            int updateTimerTimeStamp = Environment.TickCount;

            EnumCompressionType compType = mCompressionFilter.MatchedCompression(path);

            StatTimer.UpdateTimer(StatTimer.KnownTimers.timerGetCompressType, updateTimerTimeStamp);
            return compType;
        }

        /// <summary>
        /// Passed to every TakeBuffer call as its wait value.
        /// </summary>
        const int READER_WAIT_TIME = 66000;

        readonly RunningThreadsBarrier mReadersBarrier;

        readonly CompressionFilter mCompressionFilter;
        readonly HashAlgorithmFilter mHashAlgorithmFilter;

        readonly UploadReaderQueue mPendingToReadFiles;
        readonly FragmentQueue mReadFragments;
        readonly FragmentQueue mHashedFragments;

        readonly FileUploadProgress mProgress;
    }
}
