/*
 * Turns source file revisions whose BranchId is -1 into regular uploaded revisions, each wrapped
 * in an IntermediateFileConflict. It recurses first into resolved writable xlinks that have a
 * merge source, and appends their results to those xlinks' ResolvedConflicts. At each level, it
 * gathers matching added files and files modified on source. It downloads their content to temp
 * files, reserves one new id per file, and rehashes and uploads each file. The returned list
 * covers only the top mount. Temp files are deleted even when downloading or uploading fails.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Download;
using Codice.Client.Commands.Merge;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using Codice.Utils;

namespace Codice.Client.BaseCommands.Merge.MergeTo
{
    internal static class MergeToPromoteShelveCopiedFiles
    {
        internal static List<IntermediateFileConflict> Promote(
            MergeSource mergeSource,
            MergeResult mergeResult)
        {
            return PromoteMount(mergeSource, mergeResult);
        }

        static List<IntermediateFileConflict> PromoteMount(
            MergeSource mergeSource,
            MergeResult mergeResult)
        {
            // An xlink that is unresolved or has no merge source is skipped silently here, unlike
            // the resolver, which treats that as a failure.
            foreach (ClientWritableXlinkConflict writableXlinkConflict in
                     mergeResult.ResultConflicts.WritableXlinkConflicts)
            {
                if (!writableXlinkConflict.IsResolved() ||
                    writableXlinkConflict.XlinkMergeSource == null)
                    continue;

                writableXlinkConflict.ResolvedConflicts.AddRange(
                    PromoteMount(writableXlinkConflict.XlinkMergeSource,
                    writableXlinkConflict.XlinkMergeResult));
            }

            // Added files are gathered first and then modified ones. This order sets the index of
            // each reserved id.
            List<DiffChanged> copiedToPromote = new List<DiffChanged>();

            AddShelveAddedFiles(
                mergeResult.ResultConflicts.AddsToApply,
                copiedToPromote);

            AddShelveModifiedFiles(
                mergeResult.ResultConflicts.FilesModifiedOnSource,
                copiedToPromote);

            return PromoteShelveCopiedFiles(
                mergeSource.repInfo,
                copiedToPromote);
        }

        static List<IntermediateFileConflict> PromoteShelveCopiedFiles(
            RepositoryInfo repInfo,
            List<DiffChanged> copiedToPromote)
        {
            // An empty selection returns without contacting the server.
            if (copiedToPromote.Count == 0)
                return new List<IntermediateFileConflict>(0);

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);
            IRepositoryHandler repositoryHandler = CmConnection.Get().GetRepositoryHandler(repInfo.Server);

            // The map from source revision id to temp file path links the download step to the
            // upload step and drives cleanup in the finally block.
            Dictionary<long, string> tmpFileByRevId = new Dictionary<long, string>();

            try
            {
                DownloadCopiedFilesContent(
                    repInfo.Server, repInfo.Id, copiedToPromote, tmpFileByRevId, itemHandler);

                return BuildPromoted(
                    repInfo, copiedToPromote, tmpFileByRevId, itemHandler, repositoryHandler);
            }
            finally
            {
                // Cleanup covers every temp path registered so far, including those whose download
                // never finished.
                DeleteTmpFiles(tmpFileByRevId.Values);
            }
        }

        static void DownloadCopiedFilesContent(
            string server,
            RepId repId,
            List<DiffChanged> copiedToPromote,
            Dictionary<long, string> tmpFileByRevId,
            IItemHandler itemHandler)
        {
            FileDownloader fileDownloader = new FileDownloader(
                Codice.Client.Common.ClientConfig.Get().GetDownloadPoolSize(), true, true, null);

            foreach (DiffChanged copied in copiedToPromote)
            {
                string tmpFile = BaseServices.GetTmpFilePath();
                // The path is registered before its download starts, so a failure partway still
                // leaves it visible to the finally block.
                tmpFileByRevId[copied.RevInfo.Id] = tmpFile;

                DownloadFileInfo downloadInfo = new DownloadFileInfo(
                    server, repId, copied.RevInfo.Id, copied.RevInfo.Size, copied.RevInfo.Hash,
                    copied.RevInfo.Type, false, tmpFile, false);
                // For symlink revisions the link content is written into the temp file, so it can
                // be hashed and uploaded like ordinary file data.
                downloadInfo.bWriteSymlinkContentToFile = true;

                fileDownloader.Download(server, repId, downloadInfo, itemHandler);
            }

            // Downloads are queued per file, and DownloadAll runs after the loop, before
            // BuildPromoted reads any content.
            fileDownloader.DownloadAll();
        }

        static List<IntermediateFileConflict> BuildPromoted(
            RepositoryInfo repInfo,
            List<DiffChanged> copiedToPromote,
            Dictionary<long, string> tmpFileByRevId,
            IItemHandler itemHandler,
            IRepositoryHandler repositoryHandler)
        {
            List<IntermediateFileConflict> intermediateFileConflicts =
                new List<IntermediateFileConflict>(copiedToPromote.Count);

            // One id is reserved per selected file and paired by index. For example, the third
            // selected file receives ids[2].
            var ids = itemHandler.GetNewRepositoryIds(repInfo.Id, copiedToPromote.Count);

            HashAlgorithmType hashAlgorithmType =
                GetRepositoryHashingAlgorithmWithFallback.Get(repositoryHandler, repInfo.Id);
            FileUploader uploader = FileUploader.BuildBasicUploader(repInfo, hashAlgorithmType);

            for (int i = 0; i < copiedToPromote.Count; i++)
            {
                DiffChanged copied = copiedToPromote[i];

                string contentPath;
                // Every selected revision got a temp path during download, so a missing entry can
                // only mean a broken invariant.
                CmAssert.AssertTrue(tmpFileByRevId.TryGetValue(copied.RevInfo.Id, out contentPath));

                IntermediateFileConflict intermediateFileConflict = BuildPromotedIntermediateFileConflict(
                    copied, contentPath, hashAlgorithmType, (long)ids[i]);

                uploader.UploadFile(
                    contentPath,
                    intermediateFileConflict.ResultRevision.Size,
                    intermediateFileConflict.ResultRevision.Id,
                    intermediateFileConflict.ResultRevision.Type,
                    false);

                intermediateFileConflicts.Add(intermediateFileConflict);
            }

            // Flush runs after every file has been queued with its new id and recalculated size.
            uploader.Flush();

            return intermediateFileConflicts;
        }

        static IntermediateFileConflict BuildPromotedIntermediateFileConflict(
            DiffChanged copied,
            string contentPath,
            HashAlgorithmType hashAlgorithmType,
            long newId)
        {
            // The clone keeps the source revision's other fields but takes the newly reserved id.
            RevisionInfo revInfo = RevisionInfoCloner.CloneRevision(copied.RevInfo);
            revInfo.Id = newId;

            // Size and hash are recomputed from the downloaded content with the repository's
            // algorithm, which is also the one the uploader was built with.
            BaseServices.CalcFileInfo(
                contentPath, false, hashAlgorithmType, out revInfo.Size, out revInfo.Hash);

            // An added file has no Base, so the source revision itself is used as the base. The
            // result is always marked as Changed.
            DiffChanged modifiedResult = new DiffChanged(
                copied.Base ?? copied.RevInfo,
                -1,
                copied.Path,
                copied.ParentItemId,
                Difference.DiffNodeStatus.Changed);

            IntermediateFileConflict result = new IntermediateFileConflict(copied, modifiedResult);

            result.SetResultRevision(revInfo);

            return result;
        }

        static void DeleteTmpFiles(ICollection<string> tmpFiles)
        {
            foreach (string tmpFile in tmpFiles)
                BaseServices.DeleteTmpFile(tmpFile);
        }

        static void AddShelveAddedFiles(
            List<DiffChanged> addsToApply,
            List<DiffChanged> copiedToPromote)
        {
            foreach (DiffChanged change in addsToApply)
            {
                if (!IsShelveFileRevision(change.RevInfo))
                    continue;

                copiedToPromote.Add(change);
            }
        }

        static void AddShelveModifiedFiles(
            MergeConflictArray filesModifiedOnSource,
            List<DiffChanged> copiedToPromote)
        {
            foreach (FileConflict fileConflict in filesModifiedOnSource)
            {
                if (!IsShelveFileRevision(fileConflict.Src.RevInfo))
                    continue;

                // Src is cast to DiffChanged here, so a modified-on-source conflict is expected to
                // carry a DiffChanged source.
                copiedToPromote.Add((DiffChanged)fileConflict.Src);
            }
        }

        /// <summary>
        /// A null revision, a revision on a real branch (for example BranchId 5), or a directory
        /// returns false. Only non-directory revisions with BranchId -1 are selected.
        /// </summary>
        static bool IsShelveFileRevision(RevisionInfo rev)
        {
            if (rev == null)
                return false;

            if (rev.BranchId != -1)
                return false;

            return rev.Type != EnumRevisionType.enDirectory;
        }
    }
}
