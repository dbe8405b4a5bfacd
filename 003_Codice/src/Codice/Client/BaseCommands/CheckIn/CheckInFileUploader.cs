/*
 * Uploads the content of checkin items through a FileUploader and then writes the hashes it
 * reports back into each item's checkin data. Items are queued one by one and sent with Flush,
 * which yields the list of hashes. That list is paired with the uploaded items by position, after
 * CheckUploadedFiles confirms the counts match. A cancellation returns early, leaving the hashes
 * as they were and the upload timer not stopped.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Checkin;
using Codice.CM.Common.Tree;
using Codice.Utils;

namespace Codice.Client.BaseCommands.CheckIn
{
    static class CheckInFileUploader
    {
        internal static void UploadData(
            RepositoryInfo repInfo,
            CompressionFilter compressionFilter,
            HashAlgorithmFilter hashAlgorithmFilter,
            ICheckinChangedPathResolver chgPathResolver,
            List<TreeChangedNode> itemsToUpload,
            UploadInfo uploadInfo,
            ICancellableOperation cancel)
        {
            // The timer is stopped only at the end of the normal path, so neither cancellation
            // return reaches StopUploadTimer.
            uploadInfo.StartUploadTimer();
            FileUploader repUploader = FileUploader.BuildCheckinUploader(
                repInfo, compressionFilter, hashAlgorithmFilter, cancel);
            uploadInfo.SetCurrentRepositoryUploader(repUploader);

            var uploaded = new List<TreeChangedNode>();

            foreach (TreeChangedNode itemToUpload in itemsToUpload)
            {
                // Cancellation is checked before each item, and returning here skips Flush for the
                // items already queued.
                if (repUploader.Cancelled())
                    return;
                CheckinItemData itemData = itemToUpload.CheckinData;

                string path = chgPathResolver.GetClientPath(itemToUpload);

                HashAlgorithmType hashType = hashAlgorithmFilter.GetHashAlgorithmType(path);

                // The hash is recalculated when it is empty or was made with a different algorithm
                // than the filter picks for this path; a stored hash of the chosen type is reused.
                bool recalculateHash = itemData.Hash.IsEmpty || itemData.Hash.HashAlgorithm != hashType;

                repUploader.UploadFile(
                    path, itemData.Size, itemData.NewId, itemData.Type, recalculateHash);

                // This list records the upload order, which the hashes from Flush are matched
                // against.
                uploaded.Add(itemToUpload);
            }

            List<HashInfo> hashes = repUploader.Flush();

            if (repUploader.Cancelled())
                return;

            // A count mismatch throws. Otherwise, with three uploaded items, hashes[0] to
            // hashes[2] go to the items in upload order.
            CheckUploadedFiles(uploaded, hashes);
            int i = 0;
            foreach (TreeChangedNode node in uploaded)
            {
                HashInfo hash = hashes[i++];
                // An empty hash keeps the item's existing hash rather than clearing it.
                if (!hash.IsEmpty)
                {
                    node.CheckinData.Hash = hash;
                }
            }
            uploadInfo.StopUploadTimer();
        }

        static void CheckUploadedFiles(
            IList<TreeChangedNode> uploaded, List<HashInfo> hashes)
        {
            if (uploaded.Count == hashes.Count)
                return;

            throw new Exception(string.Format(
                    "Uploaded files mismatch. Uploaded:{0} Processed:{1}",
                    uploaded.Count, hashes.Count));
        }
    }
}
