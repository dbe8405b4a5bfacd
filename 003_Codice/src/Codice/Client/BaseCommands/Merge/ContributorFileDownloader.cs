/*
 * Maps each revision taking part in a merge conflict to a local file path, and keeps one path per
 * revision id and item id. Callers first obtain paths, which are temp files with the configured
 * extension or, for workspace revisions, the workspace path itself. They then call
 * DownloadPendingFiles so the shared FileDownloader fetches the content. CleanTmpFiles finally
 * deletes every tracked temp file except those released through PreserveTmpFile, and it forgets
 * the revision-to-path cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Interfaces;
using Codice.Client.Common;
using Codice.Client.BaseCommands.Download;

namespace Codice.Client.BaseCommands.Merge
{
    internal sealed class ContributorFileDownloader
    {
        internal ContributorFileDownloader(string server, string fileExtension, IItemHandler itemHandler)
        {
            mServer = server;
            mFileExtension = fileExtension;
            mItemHandler = itemHandler;
        }

        internal string GetContributorFile(RevisionInfo revInfo)
        {
            string contributionFile;

            // On a cache hit the same path is returned, so a revision shared by several conflicts
            // is fetched once.
            if (mContributorsFiles.TryGetValue(revInfo, out contributionFile))
                return contributionFile;

            return AddContributorFile(revInfo);
        }

        internal string GetResultFile(FileConflict conflict)
        {
            IntermediateFileConflict intermediateFileConflict =
                conflict as IntermediateFileConflict;

            // Conflicts that are not intermediate get a fresh, uncached temp file on every call.
            if (intermediateFileConflict == null)
                return GetTmpFile();

            CmAssert.AssertIsNotNull(intermediateFileConflict.ResultRevision);
            // The result of an intermediate merge step goes through the contributor cache, so it
            // shares the file of the same revision used elsewhere.
            return GetContributorFile(intermediateFileConflict.ResultRevision);
        }

        internal void DownloadPendingFiles()
        {
            mFileDownloader.DownloadAll();
        }

        internal void PreserveTmpFile(string file)
        {
            // The file stays on disk after CleanTmpFiles because it is no longer tracked.
            mTempFiles.Remove(file);
        }

        internal void CleanTmpFiles()
        {
            foreach (string tmpfile in mTempFiles)
                BaseServices.DeleteTmpFile(tmpfile);

            // After clearing, later lookups allocate new temp files instead of reusing the deleted
            // ones.
            mContributorsFiles.Clear();
        }

        internal void AddWorkspaceFileContributor(RevisionInfo revInfo, string path)
        {
            // The revision is fetched into the workspace path only when neither a file nor a
            // symlink already exists there.
            if (!File.Exists(path) && !Platform.IsSymlink(path))
            {
                mFileDownloader.Download(
                    mServer,
                    revInfo.RepId,
                    BuildDownloadFileInfo(mServer, revInfo.RepId, revInfo, path),
                    mItemHandler);
            }

            string file = path;
            // Where symlinks apply, the link's target is written to a tracked temp file, and that
            // file becomes the contributor in place of the link.
            if (NeedReplaceLinks(revInfo.Type))
            {
                file = BaseServices.Symlink.WriteTargetToTmpFile(path);
                mTempFiles.Add(file);
            }

            // Dictionary.Add throws if a revision with the same Id and ItemId is already mapped.
            mContributorsFiles.Add(revInfo, file);
        }

        private string AddContributorFile(RevisionInfo revInfo)
        {
            string contributionFile;

            if (mContributorsFiles.TryGetValue(revInfo, out contributionFile))
                return contributionFile;

            contributionFile = GetTmpFile();
            // The path is cached before the virtual check, so virtual contributors also get a
            // stable path, though nothing is downloaded into it.
            mContributorsFiles.Add(revInfo, contributionFile);

            // A negative Id, for example -1, marks a revision with nothing to fetch.
            if (IsVirtualContributor(revInfo))
                return contributionFile;

            mFileDownloader.Download(
                mServer,
                revInfo.RepId,
                BuildDownloadFileInfo(mServer, revInfo.RepId, revInfo, contributionFile),
                mItemHandler);
            return contributionFile;
        }

        internal string GetTmpFile()
        {
            string file = BaseServices.GetTmpFilePathWithExtension(mFileExtension);
            mTempFiles.Add(file);
            return file;
        }

        static DownloadFileInfo BuildDownloadFileInfo(
            string server,
            RepId repId,
            RevisionInfo revInfo,
            string outputfile)
        {
            DownloadFileInfo downFileInfo = new DownloadFileInfo(
                server,
                repId,
                revInfo.CheckedOut ? revInfo.ParentId : revInfo.Id,
                revInfo.Size,
                revInfo.Hash,
                revInfo.Type,
                false,
                outputfile,
                false);

            downFileInfo.bWriteSymlinkContentToFile = true;
            return downFileInfo;
        }

        static bool IsVirtualContributor(RevisionInfo revInfo)
        {
            return revInfo.Id < 0;
        }

        static bool NeedReplaceLinks(
            Codice.CM.Common.EnumRevisionType type)
        {
            return type == Codice.CM.Common.EnumRevisionType.enSymLink
                && SymlinkSupport.IsUnixOrEnabled();
        }

        /// <summary>
        /// Two revisions are equal when both Id and ItemId match. Hashing on Id alone stays
        /// consistent, because equal revisions always share an Id.
        /// </summary>
        sealed class ContributorKeyEqualitComparer : IEqualityComparer<RevisionInfo>
        {
            bool IEqualityComparer<RevisionInfo>.Equals(
                RevisionInfo x, RevisionInfo y)
            {
                if (x.Id != y.Id)
                    return false;

                return x.ItemId == y.ItemId;
            }

            int IEqualityComparer<RevisionInfo>.GetHashCode(RevisionInfo rev)
            {
                return rev.Id.GetHashCode();
            }
        }

        readonly string mServer;
        readonly string mFileExtension;
        /// <summary>
        /// The pool size comes from client configuration.
        /// </summary>
        readonly FileDownloader mFileDownloader = new FileDownloader(
            ClientConfig.Get().GetDownloadPoolSize(), false, true, null);

        readonly IItemHandler mItemHandler;

        readonly List<string> mTempFiles = new List<string>();
        readonly Dictionary<RevisionInfo, string> mContributorsFiles =
            new Dictionary<RevisionInfo, string>(new ContributorKeyEqualitComparer());
    }
}
