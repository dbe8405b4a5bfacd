/*
 * Reads p4 changelists and turns them into ForeignChangeset lists for a pull sync, and downloads
 * file contents at a given changelist. GetRevisions asks P4Provider for changelist ids above the
 * start and reverses them. It then loads each changelist's file list and maps every file action to
 * add, change, delete or move records. A path is kept only when it starts with the provider's
 * depot base path; it is cut to be relative to that path, and it is dropped when P4ExcludedFilter
 * matches it. Moves are paired through P4MoveSourceFinder, and every kept add or edit gets a
 * protection value from a per-changelist P4ExecutionAttributeChecker.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;
using Codice.Foreign.P4;
using Codice.Foreign.P4.Tasks.CommandLine;

namespace Codice.Foreign
{
    public class ForeignP4Puller : IForeignPuller
    {
        /// <summary>
        /// Fails fast through EnsureP4CommandLineIsAvailable, so a missing p4 client is reported as
        /// CmException before any provider exists.
        /// </summary>
        public static ForeignP4Puller Build(
            string serverUri,
            string basePath,
            string user,
            string password,
            string excludedFoldersFile,
            bool bIsCaseInsensitive,
            bool bContinueOnP4Error,
            TraceInfo traceInfo,
            int threads)
        {
            EnsureP4CommandLineIsAvailable.Check();

            return new ForeignP4Puller(
                serverUri, basePath, user, password,
                excludedFoldersFile, bIsCaseInsensitive, bContinueOnP4Error, traceInfo, threads);
        }

        /// <summary>
        /// Returns null rather than an empty list when start &gt;= end, or when the provider finds
        /// no changelists for the range. Example: start 5 and end 5 returns null without calling
        /// p4.
        /// </summary>
        public List<ForeignChangeset> GetRevisions(int start, int end, string path)
        {
            if (start >= end)
                return null;

            IList<int> p4Changelists = GetChangelists(start, end);

            if (p4Changelists == null || p4Changelists.Count == 0)
                return null;

            return ProcessChanges(p4Changelists);
        }

        /// <summary>
        /// Open-ended form that uses the provider's last changelist id as the end, where -1 means
        /// there is nothing to read. Example: with start 10, a head of 10 returns null, while a
        /// head of 12 reads from 11 on. Unlike the other overload, an empty result from the
        /// provider goes on to ProcessChanges and yields an empty list.
        /// </summary>
        public List<ForeignChangeset> GetRevisions(int start, string path)
        {
            int head = mProvider.GetLastChangelistId();

            if (head == -1)
                return null;

            if (head <= start)
                return null;

            IList<int> p4Changelists = GetChangelists(start, head);

            return ProcessChanges(p4Changelists);
        }

        /// <summary>
        /// Writes path at the changeset's revision into outputFile and returns the file's size in
        /// bytes. When the provider reports failure, a placeholder text is written instead, so the
        /// size returned is that of the placeholder.
        /// </summary>
        public long GetFile(ForeignChangeset changeset, string path, string outputFile)
        {
            if (!mProvider.GetFile(path, changeset.Revision, outputFile))
                HandleMissingContent(path, changeset.Revision, outputFile);

            FileInfo fileInfo = new FileInfo(outputFile);

            return fileInfo.Length;
        }

        /// <summary>
        /// -1 from the provider, meaning no last changelist id, counts as no newer revisions.
        /// </summary>
        public bool AreThereNewerRevisions(int rev)
        {
            int head = mProvider.GetLastChangelistId();

            if (head == -1)
                return false;

            return head > rev;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Builds the error used where p4 sync cannot run on the current framework.
        /// </summary>
        internal static NotSupportedException BuildP4NotSupportedException()
        {
            return new NotSupportedException("P4 sync is not supported on the current framework version");
        }

        ForeignP4Puller(
            string serverUri,
            string basePath,
            string user,
            string password,
            string excludedFoldersFile,
            bool bIsCaseInsensitive,
            bool bContinueOnP4Error,
            TraceInfo traceInfo,
            int threads)
        {
            // Two comparisons follow bIsCaseInsensitive: mPathComparison is ordinal and serves the
            // prefix tests against the depot base path and excluded folders, while mPathComparer
            // is invariant-culture and goes to the execution-attribute checker.
            mProvider = new P4Provider(serverUri, basePath, user, password, bContinueOnP4Error, threads);
            mPathComparison = bIsCaseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            mPathComparer = bIsCaseInsensitive ? StringComparer.InvariantCultureIgnoreCase : StringComparer.InvariantCulture;
            mCommentBuilder = new ForeignPullChangesetCommentBuilder(TRACE_INFO_FORMAT, basePath, serverUri, traceInfo);

            // The filter reads its file only on the first IsExcluded call. An unreadable
            // excluded-folders file therefore fails while changes are being mapped, not here.
            mExcludedFilter = new P4ExcludedFilter(excludedFoldersFile, mPathComparison);
        }

        /// <summary>
        /// Example: start 100 and end 105 ask the provider for the range 101 to 105, and its answer
        /// is then reversed.
        /// </summary>
        IList<int> GetChangelists(int start, int end)
        {
            // since the changes are expressed in terms of source_path/source_rev => target_path/target_rev,
            // which means source_path must exists to be applied, but we are syncing in the opposite way the 
            // sequence of changes, so need to start one above to make it right
            List<int> result = mProvider.GetChangeLists(++start, end);
            // GetRevisions hast to be in ascending order based on changelist id
            result.Reverse();
            return result;
        }

        /// <summary>
        /// Builds one ForeignChangeset per id, in the order given. Nothing here catches exceptions,
        /// so a failure on any changelist propagates and no partial list is returned.
        /// </summary>
        List<ForeignChangeset> ProcessChanges(IList<int> p4Changelists)
        {
            List<ForeignChangeset> result = new List<ForeignChangeset>();

            foreach (int p4Changelist in p4Changelists)
            {
                ForeignChangeset foreignRevision = GetForeignPullChangeset(p4Changelist);

                result.Add(foreignRevision);
            }

            return result;
        }

        ForeignChangeset GetForeignPullChangeset(int p4ChangeslistId)
        {
            // One provider call supplies owner, description, date and file list. The resulting
            // changeset is tagged with the provider's depot base path and the changelist id.
            LegacyP4Changelist p4Changelist = mProvider.GetFullChangelistInfo(p4ChangeslistId);

            List<ForeignChange> fChanges = GetChanges(p4Changelist.Id, p4Changelist.Files);

            string comment = mCommentBuilder.GetComment(p4Changelist.Id, p4Changelist.Description);

            return new ForeignChangeset(
                p4Changelist.OwnerName, comment, p4Changelist.ModifiedDate, fChanges, mProvider.DepotBasePath,
                p4Changelist.Id);
        }

        /// <summary>
        /// Maps each file action of one changelist in file-list order. None and MoveDelete produce
        /// nothing, because the MoveAdd entry alone produces the whole move. All other actions are
        /// appended to the same result list in that order.
        /// </summary>
        List<ForeignChange> GetChanges(int changelistId, IList<P4FileMetaData> p4Changes)
        {
            List<ForeignChange> result = new List<ForeignChange>();
            P4MoveSourceFinder moveSourceFinder = null;
            // One checker per changelist, created even when no file needs it, so its lookups are
            // scoped to this changelist id.
            P4ExecutionAttributeChecker execAttrChecker =
                new P4ExecutionAttributeChecker(changelistId, mProvider, mPathComparer);

            foreach (P4FileMetaData p4Change in p4Changes)
            {
                switch (p4Change.HeadAction)
                {
                    case P4FileAction.None:
                        break;
                    case P4FileAction.MoveAdd:
                        // we store the change to undertake deferred actions when we find
                        // a move/add which source is outside the tree we are interested in
                        if (moveSourceFinder == null)
                            moveSourceFinder = P4MoveSourceFinder.Build(p4Changes, mProvider.P4Params);
                        HandleMovedChange(p4Change, moveSourceFinder, execAttrChecker, result);
                        break;
                    case P4FileAction.MoveDelete:
                        // move/delete -> we obviate deletes (PlasticSCM protocol for moving items ignores all deletes after a move)
                        break;
                    case P4FileAction.Add:
                    case P4FileAction.Branch:
                        HandleAddedChange(p4Change, execAttrChecker, result);
                        break;
                    case P4FileAction.Delete:
                    case P4FileAction.Purge:
                        HandleDeletedChange(p4Change, result);
                        break;
                    case P4FileAction.Edit:
                    case P4FileAction.Integrate:
                        HandleModifiedChange(p4Change, execAttrChecker, result);
                        break;
                    default:
                        // Unknown actions are ignored silently outside the depot base path; inside
                        // it they are logged as errors and still left out of the result.
                        if (!IsUnderDepotPath(p4Change))
                            continue;
                        // Obliterate, unknown?
                        mLog.ErrorFormat(
                            UNSUPORTED_ACTION_ERROR_FORMAT,
                            p4Change.DepotPath,
                            changelistId,
                            p4Change.HeadAction);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Add and Branch both become a file add that carries the file's protection. Files outside
        /// the base path are dropped without a log, and excluded files are dropped with an info
        /// log.
        /// </summary>
        void HandleAddedChange(
            P4FileMetaData chg,
            P4ExecutionAttributeChecker execChecker,
            List<ForeignChange> fChanges)
        {
            if (!IsUnderDepotPath(chg))
                return;

            string relativePath = GetRelativePath(chg.DepotPath);

            if (mExcludedFilter.IsExcluded(relativePath))
            {
                mLog.InfoFormat(EXCLUDED_ADDED_FORMAT, chg.DepotPath);
                return;
            }

            int fsProtection = GetFsProtection(chg.DepotPath, execChecker);
            fChanges.Add(new ForeignChangeFileAdd(relativePath, fsProtection));
        }

        /// <summary>
        /// The checker decides between EXECUTABLE_FS_PROTECTION and NOT_EXECUTABLE_FS_PROTECTION.
        /// Any exception from it is logged and turned into -1, the same value as unknown
        /// protection, so the change is still imported.
        /// </summary>
        int GetFsProtection(string depotPath, P4ExecutionAttributeChecker execChecker)
        {
            try
            {
                if (execChecker.IsExecutableFile(depotPath))
                    return EXECUTABLE_FS_PROTECTION;

                return NOT_EXECUTABLE_FS_PROTECTION;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    FS_PROTECTION_ERROR_FORMAT,
                    depotPath,
                    execChecker.ChangelistId,
                    ex.Message);

                return -1;
            }
        }

        /// <summary>
        /// Edit and Integrate both become a ForeignChangeChange with the current protection, after
        /// the same base-path and exclusion checks as an add.
        /// </summary>
        void HandleModifiedChange(
            P4FileMetaData chg,
            P4ExecutionAttributeChecker execChecker,
            List<ForeignChange> fChanges)
        {
            if (!IsUnderDepotPath(chg))
                return;

            string relativePath = GetRelativePath(chg.DepotPath);

            if (mExcludedFilter.IsExcluded(relativePath))
            {
                mLog.InfoFormat(EXCLUDED_EDITED_FORMAT, chg.DepotPath);
                return;
            }

            int fsProtection = GetFsProtection(chg.DepotPath, execChecker);
            fChanges.Add(new ForeignChangeChange(relativePath, fsProtection));
        }

        /// <summary>
        /// Delete and Purge both become a delete without protection, after the same base-path and
        /// exclusion checks.
        /// </summary>
        private void HandleDeletedChange(
            P4FileMetaData chg,
            List<ForeignChange> fChanges)
        {
            if (!IsUnderDepotPath(chg))
                return;

            string relativePath = GetRelativePath(chg.DepotPath);

            if (mExcludedFilter.IsExcluded(relativePath))
            {
                mLog.InfoFormat(EXCLUDED_DELETED_FORMAT, chg.DepotPath);
                return;
            }

            fChanges.Add(new ForeignChangeDelete(relativePath));
        }

        void HandleMovedChange(
            P4FileMetaData chg,
            P4MoveSourceFinder finder,
            P4ExecutionAttributeChecker execChecker,
            List<ForeignChange> fChanges)
        {
            string srcPath;

            // When the finder cannot pair the MoveAdd with a source, the destination is imported
            // as a plain add.
            if (!finder.TryGetMoveSourcePath(chg.DepotPath, out srcPath))
            {
                HandleMovedChangeMissingSource(chg, execChecker, fChanges);
                return;
            }

            HandleMovedChange(chg, srcPath, execChecker, fChanges);
        }

        // this should not happen according to Perforce docs, but it happens
        void HandleMovedChangeMissingSource(
            P4FileMetaData chg,
            P4ExecutionAttributeChecker execChecker,
            List<ForeignChange> fChanges)
        {
            // The error is logged only for destinations inside the base path. An excluded
            // destination still gets that error and is then dropped with an info log.
            if (!IsUnderDepotPath(chg))
                return;

            mLog.ErrorFormat(
                SRC_NOT_FOUND_ERROR_FORMAT,
                chg.HeadAction, chg.DepotPath, execChecker.ChangelistId);

            string relativePath = GetRelativePath(chg.DepotPath);

            if (mExcludedFilter.IsExcluded(relativePath))
            {
                mLog.InfoFormat(EXCLUDED_MV_DST_SRC_MISSING_FORMAT, chg.DepotPath);
                return;
            }

            int fsProtection = GetFsProtection(chg.DepotPath, execChecker);

            fChanges.Add(new ForeignChangeFileAdd(relativePath, fsProtection));
        }

        /// <summary>
        /// Outcome by side, with in meaning under the base path and not excluded. When both sides
        /// are in, the result is a move followed by a change on the destination. When only the
        /// source is in, the source is deleted. When only the destination is in, the destination is
        /// added. When neither is in, nothing is recorded.
        /// </summary>
        void HandleMovedChange(
            P4FileMetaData chg,
            string srcPath,
            P4ExecutionAttributeChecker execChecker,
            List<ForeignChange> fChanges)
        {
            // perforce allows move files outside the specified view so we can
            // receive a moveadd with the source outside the imported path, here we have two cases
            // a) the destination is inside the import path then we need to add the file
            // b) the destination is outside the imported path then we need to remove the file
            // for the case a:
            if (!IsUnderDepotPath(chg))
            {
                if (!IsUnderDepotPath(srcPath))
                    return;

                mLog.DebugFormat(MV_DST_OUTSIDE_DEPOT_PATH_FORMAT, chg.DepotPath, srcPath);
                fChanges.Add(new ForeignChangeDelete(GetRelativePath(srcPath)));
                return;
            }

            string relativePathDst = GetRelativePath(chg.DepotPath);
            // Protection is computed before the source is examined, so every branch that adds the
            // destination uses the same value.
            int fsProtection = GetFsProtection(chg.DepotPath, execChecker);

            if (!IsUnderDepotPath(srcPath))
            {
                mLog.DebugFormat(MV_SRC_OUTSIDE_DEPOT_PATH_FORMAT, srcPath, chg.DepotPath);

                fChanges.Add(new ForeignChangeFileAdd(relativePathDst, fsProtection));
                return;
            }

            // from here the two cases are srcPath and dstPath inside the depot path way
            // but we can have excluded one of the sides of the move
            string relativePathSrc = GetRelativePath(srcPath);
            bool bDstIsExcluded = mExcludedFilter.IsExcluded(relativePathDst);
            bool bSrcIsExcluded = mExcludedFilter.IsExcluded(relativePathSrc);

            if (bSrcIsExcluded && bDstIsExcluded)
            {
                mLog.InfoFormat(EXCLUDED_MV_SRC_AND_DST_FORMAT, srcPath, chg.DepotPath);
                return;
            }

            if (bDstIsExcluded)
            {
                mLog.InfoFormat(EXCLUDED_MV_DST_FORMAT, chg.DepotPath, srcPath);
                // The destination is excluded, so from the pull side's view the file just
                // disappears and only the source is deleted.
                fChanges.Add(new ForeignChangeDelete(relativePathSrc));
                return;
            }

            if (bSrcIsExcluded)
            {
                mLog.InfoFormat(EXCLUDED_MV_SRC_FORMAT, srcPath, chg.DepotPath);
                // The source is excluded and was never imported, so the destination appears as a
                // new file.
                fChanges.Add(new ForeignChangeFileAdd(relativePathDst, fsProtection));
                return;
            }

            // here there is no reason to use FSProtection - move is 100% consistent
            ForeignChange change = new ForeignChangeFileMove(relativePathSrc, relativePathDst);
            // ForeignChangeFileMove carries no protection, so a Change on the destination follows
            // it to carry fsProtection. It must come after the move, because the destination only
            // exists once the move is applied.
            fChanges.Add(change);
            fChanges.Add(new ForeignChangeChange(relativePathDst, fsProtection));
        }

        bool IsUnderDepotPath(P4FileMetaData p4Change)
        {
            return IsUnderDepotPath(p4Change.DepotPath);
        }

        /// <summary>
        /// Tries the raw depot path first, then its encoded form, and accepts a match on either.
        /// The test is a prefix comparison using mPathComparison.
        /// </summary>
        bool IsUnderDepotPath(string depotPath)
        {
            if (IsUnderDepotPathString(depotPath))
                return true;

            // Path is not encoded in the P4FileMetaData DepotPath
            // so we need to get the encoded path
            string encodedPath = P4CommandLine.UnexpandChars(depotPath);
            return IsUnderDepotPathString(encodedPath);
        }

        bool IsUnderDepotPathString(string path)
        {
            return path.StartsWith(mProvider.DepotBasePath, mPathComparison);
        }

        /// <summary>
        /// Strips exactly the length of the base path from the encoded path. Example: with base
        /// //depot/main and depot path //depot/main/a.txt, which has no characters to encode, the
        /// result is /a.txt.
        /// </summary>
        string GetRelativePath(string depotPath)
        {
            // Path is not encoded in the P4FileMetaData DepotPath
            // so we need to get the encoded path
            string encodedPath = P4CommandLine.UnexpandChars(depotPath);
            return encodedPath.Substring(mProvider.DepotBasePath.Length);
        }

        void HandleMissingContent(
            string path, int foreignRevision, string outputFile)
        {
            // The provider's full depot path plus @ and the changelist, so revision 42 ends in
            // @42.
            string fileFullPath = mProvider.GetDepotFullPath(path) + "@" + foreignRevision;
            mLog.ErrorFormat(MISSING_REVISION_CONTENT_ERROR_FORMAT, fileFullPath);

            try
            {
                using (StreamWriter writer = new StreamWriter(outputFile))
                {
                    writer.WriteLine(MISSING_REVISION_CONTENT_FORMAT, path, fileFullPath);
                }
            }
            catch (Exception e)
            {
                mLog.WarnFormat(MOCK_CONTENT_CANNOT_BE_WRITTEN, fileFullPath, e.Message);
            }
        }

        P4Provider mProvider;
        StringComparison mPathComparison;
        StringComparer mPathComparer;

        ForeignPullChangesetCommentBuilder mCommentBuilder;

        P4ExcludedFilter mExcludedFilter;

        /// <summary>
        /// Returned by GetFsProtection when the checker reports an executable or a non-executable
        /// file; -1 stands for unknown.
        /// </summary>
        const int EXECUTABLE_FS_PROTECTION = 555;
        const int NOT_EXECUTABLE_FS_PROTECTION = 444;

        const string UNSUPORTED_ACTION_ERROR_FORMAT =
            "The change '{0}' on changelist {1} has the action {2} which is not supported. This change is omitted.";
        const string SRC_NOT_FOUND_ERROR_FORMAT =
            "The source path of the {0} '{1}' on changelist {2} cannot be found. This change is imported as added.";
        const string MISSING_REVISION_CONTENT_FORMAT =
            "The content for {0} cannot be obtained.";
        const string MISSING_REVISION_CONTENT_ERROR_FORMAT =
            "The revision {0} cannot be downloaded. The sync will not be interrupted. A mock file content will be used.";
        const string MOCK_CONTENT_CANNOT_BE_WRITTEN =
            "The mock content for '{0}' cannot be set. Reason: {1}";
        const string TRACE_INFO_FORMAT = "p4 clist:{0}@{1}@{2}";
        const string EXCLUDED_ADDED_FORMAT =
            "The added file '{0}' has been excluded.";
        const string EXCLUDED_EDITED_FORMAT =
            "The edited file '{0}' has been excluded.";
        const string EXCLUDED_DELETED_FORMAT =
            "The deleted file '{0}' has been excluded.";
        const string EXCLUDED_MV_DST_SRC_MISSING_FORMAT =
            "The file moved destination '{0}' has been excluded. No file will be added";
        const string EXCLUDED_MV_SRC_AND_DST_FORMAT =
            "The file moved source '{0}' and destination '{1}' have been excluded. The move has been excluded";
        const string EXCLUDED_MV_SRC_FORMAT =
            "The file moved source '{0}' has been excluded. The move destination '{1}' will be added.";
        const string EXCLUDED_MV_DST_FORMAT =
            "The file moved destination '{0}' has been excluded. The move source '{1}' will be deleted.";
        const string MV_SRC_OUTSIDE_DEPOT_PATH_FORMAT =
            "The file moved source '{0}' is outside the imported path. The move destination '{1}' will be added.";
        const string MV_DST_OUTSIDE_DEPOT_PATH_FORMAT =
            "The file moved destination '{0}' is outside the imported path. The move source '{1}' will be deleted.";
        const string FS_PROTECTION_ERROR_FORMAT =
            "The execution attribute cannot be obtained for {0}@{1}. Reason:{2}";

        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
