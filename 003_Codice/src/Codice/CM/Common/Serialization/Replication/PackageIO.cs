/*
 * Moves a replication package between a local file and a remote replication handler in chunks of
 * up to 524288 bytes, keyed by a transfer id and a byte offset. Downloads pull chunks until the
 * handler returns null, and uploads push a given number of bytes from the file. Each transfer
 * creates one downloader or uploader, which probes once whether the handler supports 64-bit
 * offsets and then keeps using the method that worked. Callers can receive progress after every
 * chunk.
 */
namespace Codice.CM.Common.Serialization.Replication
{
    using System;
    using System.IO;

    using Codice.CM.Interfaces;
    using Codice.LogWrapper;

    public class PackageIO
    {
        public delegate void DownloadPackageProgressDelegate(long downloadedBytes, long totalBytes);

        public delegate void UploadPackageProgressDelegate(long uploadedBytes, long totalBytes);

        public static string DownloadRemotePackage(
           Guid trId, IReplicationHandler repHandler, string fileName,
           DownloadPackageProgressDelegate progressDelegate)
        {
            const int maxPackageSize = 524288;

            FileStream fileStream = null;

            try
            {
                // FileMode.Create truncates an existing file. On failure the stream is closed in
                // the finally block, but the partial file stays.
                fileStream = new FileStream(fileName, FileMode.Create);

                byte[] buffer;

                long currentOffset = 0;
                int currentPackageSize = maxPackageSize;

                var packageDownloader = new PackageFileDownloader(repHandler);
                // The total is requested before the loop and only passed to the progress callback,
                // where -1 means unknown.
                long totalSize = TryToGetTotal(trId, packageDownloader);

                // A null buffer from the handler ends the download. The requested size stays fixed
                // while the offset advances by the bytes actually received.
                while ((buffer = packageDownloader.GetPackage(trId, currentOffset, currentPackageSize)) != null)
                {
                    fileStream.Write(buffer, 0, buffer.Length);

                    currentOffset += buffer.Length;


                    if (progressDelegate != null)
                        progressDelegate(currentOffset, totalSize);
                }

                mLog.DebugFormat("Downloaded replication package with {0} bytes in {1}",
                    currentOffset, fileName);

                return fileName;
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Close();
            }
        }

        /// <summary>
        /// Asks for one byte at offset 0. A reply exactly LENGTH_UINT64 long is read as an Int64
        /// total size, and any other length gives -1.
        /// </summary>
        static long TryToGetTotal(Guid trId, PackageFileDownloader packageDownloader)
        {
            var buffer = packageDownloader.GetPackage(trId, 0, 1);

            if (buffer.Length != PlasticBinaryWriter.LENGTH_UINT64)
            {
                // Older servers don't return the total size,
                // so it is reported as unknown
                return -1;
            }

            using (var ms = new MemoryStream(buffer))
            {
                var reader = new PlasticBinaryReader(ms);
                return reader.ReadInt64();
            }
        }

        public static void UploadRemotePackage(
            Guid trId, IReplicationHandler repHandler,
            string packageFile, long fileSize,
            bool bDeleteAfterUpload,
            UploadPackageProgressDelegate progressDelegate)
        {
            const int maxPackageSize = 524288;

            FileStream fileStream = null;

            try
            {
                fileStream = new FileStream(packageFile, FileMode.Open, FileAccess.Read);

                // A value of -1 means upload the whole file; any other value uploads only the
                // first fileSize bytes, which must fit in the file.
                if (fileSize == -1)
                    fileSize = fileStream.Length;

                if (fileSize > fileStream.Length)
                {
                    throw new CmException("REPLICATION_DATA_CORRUPTED",
                        "Metadata cannot be bigger than data");
                }

                mLog.DebugFormat("Going to upload replication package with {0} bytes from {1}",
                    fileSize, packageFile);

                long currentOffset = 0;
                // The first chunk is the smaller of fileSize and 524288. For example, fileSize
                // 1200000 gives chunks of 524288, 524288 and 151424, with the buffer reallocated
                // for the last one. A fileSize of 0 skips the loop and sends nothing.
                int currentPackageSize = (int)(fileSize > maxPackageSize ?
                    maxPackageSize : fileSize);
                byte[] buffer = new byte[currentPackageSize];

                var packageUploader = new PackageFileUploader(repHandler);

                while (currentPackageSize > 0)
                {
                    int readBytes = fileStream.Read(buffer, 0, currentPackageSize);
                    // A zero-byte read means the file ended before fileSize bytes were sent.
                    if (readBytes == 0)
                    {
                        throw new CmException("REPLICATION_DATA_EOF");
                    }

                    packageUploader.SendPackage(trId, currentOffset, buffer);

                    currentOffset += buffer.Length;

                    // The loop ends when no bytes remain, which sets currentPackageSize to 0.
                    long lengthLeft = fileSize - currentOffset;

                    currentPackageSize = lengthLeft > maxPackageSize ?
                        maxPackageSize : (int)lengthLeft;

                    if (currentPackageSize > 0 && buffer.Length != currentPackageSize)
                    {
                        buffer = new byte[currentPackageSize];
                    }

                    if (progressDelegate != null)
                        progressDelegate(currentOffset, fileSize);
                }
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Close();

                // Reports fileSize of fileSize whether the upload finished or threw, then deletes
                // the file if asked; a failed delete is only logged.
                if (progressDelegate != null)
                    progressDelegate(fileSize, fileSize);

                try
                {
                    if (bDeleteAfterUpload &&
                        File.Exists(packageFile))
                        File.Delete(packageFile);
                }
                catch
                {
                    mLog.WarnFormat(
                        "Error deleting the merge metadata {0} package after uploading",
                        packageFile);
                }
            }
        }

        /// <summary>
        /// Recognises the handler's not-supported error by its message text, so the probing code
        /// can tell a missing remote method apart from other failures.
        /// </summary>
        static class MethodSupportedCheck
        {
            internal static bool IsNotSupportedMethodError(Exception ex)
            {
                return ex.Message.StartsWith("The method ") &&
                    ex.Message.EndsWith(" is not supported.");
            }
        }

        class PackageFileDownloader
        {
            internal PackageFileDownloader(IReplicationHandler replicationHandler)
            {
                mReplicationHandler = replicationHandler;
            }

            /// <summary>
            /// mRemoteMethodType starts as Unknown, so the first call tries GetBigPackage; success
            /// fixes Int64Offset for later calls on this instance.
            /// </summary>
            internal byte[] GetPackage(Guid trId, long offset, int size)
            {
                switch(mRemoteMethodType)
                {
                    case RemoteMethodType.Int32Offset:
                        return mReplicationHandler.GetPackage(trId, (int)offset, size);

                    case RemoteMethodType.Int64Offset:
                        return mReplicationHandler.GetBigPackage(trId, offset, size);

                    case RemoteMethodType.Unknown:        
                        // The call context is copied before the attempt and restored after a
                        // not-supported failure, so the Int32 retry runs with the context as it
                        // was. Other exceptions propagate and leave the type Unknown, so the next
                        // call probes again.
                        CmCallContext callContextCopy = CmCallContext.Current.Clone();

                        try
                        {
                            byte[] result = mReplicationHandler.GetBigPackage(trId, offset, size);
                            mRemoteMethodType = RemoteMethodType.Int64Offset;
                            return result;
                        }
                        catch (Exception ex)
                        {
                            if (!MethodSupportedCheck.IsNotSupportedMethodError(ex))
                                throw;

                            mRemoteMethodType = RemoteMethodType.Int32Offset;
                            CmCallContext.Current.Set(callContextCopy);
                            return mReplicationHandler.GetPackage(trId, (int)offset, size);
                        }

                    default:
                        throw new NotImplementedException("GetPackage unknown method type");
                }
            }

            readonly IReplicationHandler mReplicationHandler;

            /// <summary>
            /// Kept across every chunk of one transfer, because DownloadRemotePackage uses a single
            /// downloader instance.
            /// </summary>
            RemoteMethodType mRemoteMethodType = RemoteMethodType.Unknown;
        }

        class PackageFileUploader
        {
            internal PackageFileUploader(IReplicationHandler replicationHandler)
            {
                mReplicationHandler = replicationHandler;
            }

            /// <summary>
            /// Uses the same probing as PackageFileDownloader.GetPackage, with SendBigPackage as
            /// the 64-bit method and SendPackage as the 32-bit fallback.
            /// </summary>
            internal void SendPackage(Guid trId, long offset, byte[] data)
            {
                switch (mRemoteMethodType)
                {
                    case RemoteMethodType.Int32Offset:
                        mReplicationHandler.SendPackage(trId, (int)offset, data);
                        break;

                    case RemoteMethodType.Int64Offset:
                        mReplicationHandler.SendBigPackage(trId, offset, data);
                        break;

                    case RemoteMethodType.Unknown:
                        CmCallContext callContextCopy = CmCallContext.Current.Clone();
                        try
                        {
                            mReplicationHandler.SendBigPackage(trId, offset, data);
                            mRemoteMethodType = RemoteMethodType.Int64Offset;
                        }
                        catch (Exception ex)
                        {
                            if (!MethodSupportedCheck.IsNotSupportedMethodError(ex))
                                throw;

                            mRemoteMethodType = RemoteMethodType.Int32Offset;
                            CmCallContext.Current.Set(callContextCopy);
                            mReplicationHandler.SendPackage(trId, (int)offset, data);
                        }
                        break;

                    default:
                        throw new NotImplementedException("GetPackage unknown method type");
                }
            }

            readonly IReplicationHandler mReplicationHandler;

            RemoteMethodType mRemoteMethodType = RemoteMethodType.Unknown;
        }

        enum RemoteMethodType
        {
            Int32Offset,
            Int64Offset,
            Unknown
        }

        static readonly ILog mLog = LogManager.GetLogger("PackageIO");
    }
}
