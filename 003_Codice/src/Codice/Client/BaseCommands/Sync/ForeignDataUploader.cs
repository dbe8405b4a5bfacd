/*
 * Uploads pulled file contents to the repository and records each file's new id, size and hash in
 * the import tree. It reserves one new id per blob up front, uploads blob i under id i, and
 * flushes the uploader. The returned hashes are read by the same index, so blobs, ids and hashes
 * must stay in step.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Import;
using static Codice.Client.BaseCommands.Import.Commit;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync
{
    internal static class ForeignDataUploader
    {
        internal static void Upload(
            RepositoryInfo repInfo,
            IItemHandler itemHandler,
            List<PulledBlob> blobs,
            HashAlgorithmType hashAlgorithmType,
            ImportTreeOperations treeOps)
        {
            int startTimer = System.Environment.TickCount;

            IList newIds = itemHandler.GetNewRepositoryIds(repInfo.Id, blobs.Count);

            FileUploader fileUploader =
                FileUploader.BuildBasicUploader(repInfo, hashAlgorithmType);

            for (int i = 0; i < blobs.Count; i++)
            {
                PulledBlob blob = blobs[i];

                // Files this check flags as symlinks are re-encoded on disk before upload, and
                // their size is replaced by the size of the converted file.
                if (IsSymlink(blob.Change))
                {
                    SymlinkConverter.ConvertEncodingFromAsciiToUnicode(
                        blob.DiskPath, out long filesize);
                    blob.Size = filesize;
                }

                fileUploader.UploadFile(blob.DiskPath, blob.Size,
                    (long)newIds[i], EnumRevisionType.enTextFile,
                    blob.Hash.IsEmpty);
            }

            IList<HashInfo> uploadedHashes = fileUploader.Flush();

            for (int i = 0; i < blobs.Count; i++)
            {
                PulledBlob blob = blobs[i];

                // An empty uploaded hash leaves in place the hash the blob already had.
                if (!uploadedHashes[i].IsEmpty)
                    blob.Hash = uploadedHashes[i];

                treeOps.SetNewIdSizeAndHash(blob.Path,
                    (long)newIds[i], blob.Size, blob.Hash);
            }

            SyncTimer.Get().UpdateTimer(SyncTimer.SyncTimerTypes.UploadData, startTimer);
        }

        /// <summary>
        /// Only Modified changes can match, and only by an exact Chmod value; every other change
        /// type is not treated as a symlink.
        /// </summary>
        static bool IsSymlink(Change commit)
        {
            if (commit is Modified)
                return ((Modified)commit).Chmod == 40960;

            return false;
        }
    }
}
