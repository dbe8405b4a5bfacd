/*
 * Turns the result files chosen for merge-to file conflicts into new revisions uploaded to the
 * server. It starts at the not-loaded root mount and first recurses into every writable xlink
 * conflict among the solved conflicts. The intermediate conflicts built for an xlink are appended
 * to that xlink's own ResolvedConflicts. For the current mount, each destination item's result
 * file is looked up in solvedFileConflicts and hashed into a clone of the destination revision.
 * Only results whose hash differs from the destination get a new revision id and are uploaded. A
 * conflict with no recorded result throws before anything at that mount is uploaded.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using Codice.Utils;
using Codice.Client.Commands.Merge;
using Codice.Client.Common;


namespace Codice.Client.BaseCommands.Merge.MergeTo
{
    internal static class MergeToFileConflictApplier
    {
        /// <summary>
        /// The returned list holds only the root mount's intermediate conflicts, because nested
        /// xlink results are attached to their xlink conflicts instead.
        /// </summary>
        internal static List<IntermediateFileConflict> ApplyMergeToFileConflictResolutions(
            MergeSource mergeSource,
            MergeResult mergeResult,
            MergeConflictArray solvedConflicts,
            MergeSolvedFileConflicts solvedFileConflicts)
        {
            return ApplyMountFileConflictResolutions(
                MountPointId.NOT_LOADED_ROOT,
                mergeSource,
                mergeResult,
                solvedConflicts,
                solvedFileConflicts);
        }

        static List<IntermediateFileConflict> ApplyMountFileConflictResolutions(
            MountPointId mount,
            MergeSource mergeSource,
            MergeResult mergeResult,
            MergeConflictArray solvedConflicts,
            MergeSolvedFileConflicts solvedFileConflicts)
        {
            // The solved array can mix conflict kinds, and only writable xlink conflicts are
            // descended into here.
            for (int i = 0; i < solvedConflicts.Count; i++)
            {
                ClientWritableXlinkConflict writableXlinkConflict =
                    solvedConflicts[i] as ClientWritableXlinkConflict;

                if (writableXlinkConflict == null)
                    continue;

                // Results in solvedFileConflicts are keyed by mount id plus item id, so each
                // nested xlink gets its own id built from its GUID and the parent mount's id.
                MountPointId xlinkMpId = MountPointId.BuildForXlink(
                    writableXlinkConflict.Src.Xlink.GUID, mount);

                List<IntermediateFileConflict> intermediateFileConflicts =
                    ApplyMountFileConflictResolutions(
                        xlinkMpId,
                        writableXlinkConflict.XlinkMergeSource,
                        writableXlinkConflict.XlinkMergeResult,
                        writableXlinkConflict.ResolvedConflicts,
                        solvedFileConflicts);

                if (intermediateFileConflicts.Count == 0)
                    continue;

                // The xlink's results go into its own ResolvedConflicts, not into the list
                // returned to the caller.
                writableXlinkConflict.ResolvedConflicts.AddRange(intermediateFileConflicts);
            }

            return ApplyFileConflictResolutions(
                mount,
                mergeSource.repInfo,
                mergeResult.ResultConflicts.FileConflicts,
                solvedFileConflicts);
        }

        static List<IntermediateFileConflict> ApplyFileConflictResolutions(
            MountPointId mount,
            RepositoryInfo repInfo,
            MergeConflictArray fileConflicts,
            MergeSolvedFileConflicts solvedFileConflicts)
        {
            List<IntermediateFileConflict> intermediateFileConflicts = new List<IntermediateFileConflict>();

            // Returning early with no conflicts avoids opening item and repository handlers on the
            // server.
            if (fileConflicts.Count == 0)
                return intermediateFileConflicts;

            List<RevisionInfo> revInfoToUpload = new List<RevisionInfo>();
            List<string> filesToUpload = new List<string>();

            foreach (FileConflict fileConflict in fileConflicts)
            {
                string resultFile;
                // The lookup key is this mount plus the destination item id, the same pair the
                // resolver records results under.
                if (!solvedFileConflicts.TryGetResultFile(
                        mount, fileConflict.Dst.RevInfo.ItemId, out resultFile))
                {
                    throw new CmClientException("MERGE_TO_PENDING_FILE_CONFLICTS");
                }

                IntermediateFileConflict intermediateFileConflict =
                    BuildIntermediateFileConflict(fileConflict, resultFile);

                intermediateFileConflicts.Add(intermediateFileConflict);

                // When the result's hash equals the destination's, the content is unchanged, so
                // the cloned revision keeps the destination id and nothing is uploaded. With 3
                // conflicts and 1 unchanged, 2 ids are requested and 2 files are uploaded.
                if (intermediateFileConflict.ResultRevision.Hash.Equals(fileConflict.Dst.RevInfo.Hash))
                    continue;

                // Both lists are filled at the same index, which UploadResultFiles relies on to
                // pair each revision with its file.
                revInfoToUpload.Add(intermediateFileConflict.ResultRevision);
                filesToUpload.Add(resultFile);
            }

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);
            // Ids must be assigned before uploading, because UploadFile sends each revision's Id.
            SetNewRevisionIds(repInfo, revInfoToUpload, itemHandler);

            IRepositoryHandler repositoryHandler = CmConnection.Get().GetRepositoryHandler(repInfo.Server);
            UploadResultFiles(repInfo, revInfoToUpload, filesToUpload, repositoryHandler);

            return intermediateFileConflicts;
        }

        static IntermediateFileConflict BuildIntermediateFileConflict(
            FileConflict fileConflict,
            string resultFile)
        {
            // The destination revision is cloned so the conflict's own revision stays unchanged
            // while the copy receives the result's size and hash.
            RevisionInfo revInfo = RevisionInfoCloner.CloneRevision(fileConflict.Dst.RevInfo);

            // The hash uses the destination revision's algorithm, so the equality check in
            // ApplyFileConflictResolutions compares hashes of the same kind.
            BaseServices.CalcFileInfo(
                resultFile, false, revInfo.Hash.HashAlgorithm, out revInfo.Size, out revInfo.Hash);

            IntermediateFileConflict result = new IntermediateFileConflict(fileConflict);
            result.SetResultRevision(revInfo);

            return result;
        }

        /// <summary>
        /// One server call reserves as many ids as there are revisions, and they are assigned by
        /// position. An empty list makes no call.
        /// </summary>
        static void SetNewRevisionIds(
            RepositoryInfo repInfo,
            List<RevisionInfo> revInfoToUpload,
            IItemHandler itemHandler)
        {
            if (revInfoToUpload.Count == 0)
                return;

            var ids = itemHandler.GetNewRepositoryIds(repInfo.Id, revInfoToUpload.Count);

            for (int i = 0; i < revInfoToUpload.Count; i++)
                revInfoToUpload[i].Id = (long)ids[i];
        }

        static void UploadResultFiles(
            RepositoryInfo repInfo,
            List<RevisionInfo> revInfoToUpload,
            List<string> filesToUpload,
            IRepositoryHandler repositoryHandler)
        {
            // The repository's hashing algorithm configures the uploader, which sends each file
            // with the size and id already set on its revision.
            HashAlgorithmType hashAlgorithmType =
                GetRepositoryHashingAlgorithmWithFallback.Get(repositoryHandler, repInfo.Id);
            FileUploader uploader = FileUploader.BuildBasicUploader(repInfo, hashAlgorithmType);
            for (int i = 0; i < revInfoToUpload.Count; i++)
            {
                RevisionInfo revInfo = revInfoToUpload[i];

                uploader.UploadFile(filesToUpload[i], revInfo.Size, revInfo.Id, revInfo.Type, false);
            }

            // Flush runs once after every UploadFile call has been queued.
            uploader.Flush();
        }
    }
}
