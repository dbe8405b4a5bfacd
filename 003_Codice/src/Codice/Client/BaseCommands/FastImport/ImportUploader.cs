/*
 * Uploads file contents for a commit's modified files before checkin. It filters the changes down
 * to those that need uploading and reserves one new revision id per change. Each blob is streamed
 * through a single ImportFileUploader, and after the final flush each revision id, size and hash
 * is written into the shared changes tree by path. Temp files of blobs that were not uploaded are
 * deleted afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands.Import;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands.FastImport
{
    class ImportUploader
    {
        internal ImportUploader(
            RepositoryInfo repInfo,
            IItemHandler itemHandler,
            BlobCollection blobCollection,
            HashAlgorithmType hashAlgorithmType,
            ImportTreeOperations treeOps,
            ImportFileReader reader,
            bool madeUpData,
            string directoryData)
        {
            mRepInfo = repInfo;
            mBlobCollection = blobCollection;
            mHashAlgorithmType = hashAlgorithmType;
            mTreeOps = treeOps;
            mReader = reader;
            mItemHandler = itemHandler;
            mbMadeUpData = madeUpData;
            mDirectoryData = directoryData;
            mCompressionFilter = CompressionFilter.BuildFromUserConfiguration();
        }

        internal void UploadData(Commit c)
        {
            DoUploadData(c);
        }

        void DoUploadData(Commit c)
        {
            if (c.Changes == null || c.Changes.Count == 0)
                return;

            List<string> tmpFiles = new List<string>();

            List<Commit.Change> changesToUpload = GetChangesToUpload(c, tmpFiles);

            int timer = System.Environment.TickCount;

            // NOTE: upload only if there are changes, because the uploader class
            // waits for the async requests to complete
            if (changesToUpload.Count > 0)
                UploadChanges(changesToUpload);

            ImportTimers.Get().UploadDataTimer += System.Environment.TickCount - timer;

            BaseServices.DeleteTmpFiles(tmpFiles);
        }

        void UploadChanges(
            List<Commit.Change> changesToUpload)
        {
            List<Blob> blobsToUpload = new List<Blob>();

            // revIds[i] belongs to changesToUpload[i]. The same index also pairs blobsToUpload
            // with the flushed hashes.
            IList revIds = GetRevisionIds(changesToUpload.Count);

            ImportFileUploader uploader = new ImportFileUploader(
                mReader, mbMadeUpData, mDirectoryData,
                FileUploader.BuildImportUploader(mRepInfo, mCompressionFilter, mHashAlgorithmType));

            for (int i = 0; i < changesToUpload.Count; i++)
            {
                // The ModifiedContent-s are the only kind of change that needs uploading
                ImportCommit.ModifiedContent mc = (ImportCommit.ModifiedContent)changesToUpload[i];

                Blob b;

                // NOTE: same as above
                if (mbMadeUpData || !String.IsNullOrEmpty(mDirectoryData))
                    b = new Blob();
                else
                    b = mBlobCollection.GetBlob(mc.Blob);

                blobsToUpload.Add(b);

                // Changes whose Chmod equals SYMLINK_CHMOD are uploaded as symlinks; every other
                // change is uploaded as a text file.
                EnumRevisionType revType = mc.Chmod == SYMLINK_CHMOD
                    ? EnumRevisionType.enSymLink
                    : EnumRevisionType.enTextFile;

                EnumCompressionType compressionType = mCompressionFilter.MatchedCompression(mc.Path);
                uploader.UploadBlob(b, (long)revIds[i], revType, mHashAlgorithmType, compressionType);
            }

            List<HashInfo> hashes = uploader.Flush();

            // Hashes are matched to blobs by index. An empty calculated hash keeps the blob's
            // existing hash.
            for (int i = 0; i < blobsToUpload.Count; i++)
            {
                Blob b = blobsToUpload[i];
                HashInfo calculatedHash = hashes[i];

                if (!calculatedHash.IsEmpty)
                    b.Hash = calculatedHash;

                Commit.ModifiedContent mc = (Commit.ModifiedContent)changesToUpload[i];

                mTreeOps.SetNewIdSizeAndHash(mc.Path, (long)revIds[i], b.Size, b.Hash);
            }
        }

        IList GetRevisionIds(int count)
        {
            return mItemHandler.GetNewRepositoryIds(
                mRepInfo.Id, count);
        }

        /// <summary>
        /// Keeps only ModifiedContent changes whose UploadData flag is set. Outside test modes, a
        /// change whose blob is missing is skipped with a warning. For changes that are not
        /// uploaded, the blob's temp file, if any, is queued for deletion.
        /// </summary>
        List<Commit.Change> GetChangesToUpload(Commit commit, List<string> tmpFiles)
        {
            List<Commit.Change> changesToUpload = new List<Commit.Change>();

            foreach (Commit.Change change in commit.Changes)
            {
                // Only modified contents need to be uploaded
                if (!(change is ImportCommit.ModifiedContent))
                    continue;

                ImportCommit.ModifiedContent mc = (ImportCommit.ModifiedContent)change;

                Blob blob = mBlobCollection.GetBlob(mc.Blob);

                // NOTE: Already handled before
                if (mbMadeUpData || !String.IsNullOrEmpty(mDirectoryData))
                {
                    // NOTE: Do nothing
                }
                else if (blob == null)
                {
                    mLog.WarnFormat("Can't find blob {0} for cset mark {1} (csId:{2}) path {3}",
                        mc.Blob, commit.CsetMark, commit.CsetId, mc.Path);

                    continue;
                }

                if (!mc.UploadData)
                {
                    if (blob.TmpFile != null)
                        tmpFiles.Add(blob.TmpFile);
                }
                else
                    changesToUpload.Add(change);
            }

            return changesToUpload;
        }

        readonly BlobCollection mBlobCollection;
        readonly HashAlgorithmType mHashAlgorithmType;
        readonly ImportTreeOperations mTreeOps;
        readonly ImportFileReader mReader;
        readonly RepositoryInfo mRepInfo;
        readonly IItemHandler mItemHandler;

        readonly bool mbMadeUpData;
        readonly string mDirectoryData;
        readonly CompressionFilter mCompressionFilter;

        const int SYMLINK_CHMOD = 40960;

        static readonly ILog mLog = LogManager.GetLogger("fast-import");
    }
}
