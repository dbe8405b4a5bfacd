/*
 * Gives foreign Git sync three helpers. BranchPusherContentsStorage hands out unique temporary
 * file paths under a push folder and spreads them over numbered subfolders of at most 1000 entries
 * each. ForeignGit builds a GitPuller or GitPusher and runs its Initialize before returning it.
 * ForeignPullChangesetCommentBuilder fixes its trace settings in the constructor. Each GetComment
 * call then trims the comment so that the comment plus the optional traceability text stays under
 * 1000 characters.
 */
using Codice.LogWrapper;

namespace Codice.Foreign
{
    public class BranchPusherContentsStorage
    {
        /// <summary>
        /// Creates folder 0 under baseTmpFolder/push straight away, so the first paths handed out
        /// point into an existing folder.
        /// </summary>
        public BranchPusherContentsStorage(string baseTmpFolder)
        {
            mRootPath = System.IO.Path.Combine(baseTmpFolder, PUSHEDS_FOLDER_NAME);
            Initialize();
        }

        /// <summary>
        /// Only a path is returned and no file is created. The GUID name keeps paths unique across
        /// calls and across folders.
        /// </summary>
        public string GetNewTmpFilePath()
        {
            string filename = System.Guid.NewGuid().ToString() + PUSHED_FILE_EXTENSION;
            string folderPath = GetFolderPath();
            return System.IO.Path.Combine(folderPath, filename);
        }

        /// <summary>
        /// Deletes everything and starts again at folder 0 with a zero count. Clear alone leaves
        /// the current folder missing.
        /// </summary>
        public void Reset()
        {
            Clear();
            Initialize();
        }

        public void Clear()
        {
            // A root that was never created or is already gone makes this a no-op.
            if (!System.IO.Directory.Exists(mRootPath))
                return;

            SyncDiskWorkbench.DeleteWorkspaceDirectory(mRootPath);
        }

        void Initialize()
        {
            mFilesOnCurrentFolderCount = 0;
            mCurrentFolder = 0;
            mCurrentFolderPath = System.IO.Path.Combine(mRootPath, mCurrentFolder.ToString());
            if (System.IO.Directory.Exists(mCurrentFolderPath))
                return;
            System.IO.Directory.CreateDirectory(mCurrentFolderPath);
        }
        /// <summary>
        /// The file is counted before the check. With 1000 per folder, calls 1 to 1000 land in
        /// folder 0, and call 1001 moves to folder 1 with its count set to 1.
        /// </summary>
        string GetFolderPath()
        {
            mFilesOnCurrentFolderCount++;
            if (mFilesOnCurrentFolderCount <= MAX_FILES_PER_FOLDER)
                return mCurrentFolderPath;

            mCurrentFolder++;
            mFilesOnCurrentFolderCount = 1;
            mCurrentFolderPath = System.IO.Path.Combine(mRootPath, mCurrentFolder.ToString());

            // The next numbered folder is created only when it is not already there.
            if (!System.IO.Directory.Exists(mCurrentFolderPath))
                System.IO.Directory.CreateDirectory(mCurrentFolderPath);

            return mCurrentFolderPath;
        }

        string mRootPath;
        int mFilesOnCurrentFolderCount = 0;
        int mCurrentFolder = 0;
        string mCurrentFolderPath;
        const string PUSHED_FILE_EXTENSION = ".pushed";
        const string PUSHEDS_FOLDER_NAME = "push";
        const int MAX_FILES_PER_FOLDER = 1000;
    }

    public class ForeignGit
    {
        public static GitPuller GetPuller(
            string serverUri,
            string user,
            string pwd,
            IForeignChangesetProvider syncResolver,
            StatusContainer queue,
            TraceInfo traceInfo,
            bool bUseGitLfs)
        {
            // Initialize runs here, so callers receive a puller that has already been through it.
            GitPuller gitPuller = new GitPuller(
                serverUri,
                user,
                pwd,
                syncResolver,
                queue,
                traceInfo,
                bUseGitLfs);
            gitPuller.Initialize();
            return gitPuller;
        }

        public static GitPusher GetPusher(
            string serverUri,
            string user,
            string pwd,
            StatusContainer statusContainer,
            bool bUseGitLfs)
        {
            GitPusher gitPusher = new GitPusher(
                serverUri,
                user,
                pwd,
                statusContainer,
                bUseGitLfs);
            gitPusher.Initialize();
            return gitPusher;
        }
    }

    public class TraceInfo
    {
        public TraceInfo(
            bool bIncludeTrace,
            string separator)
        {
            mbIncludeTrace = bIncludeTrace;
            mSeparator = separator;
        }

        public bool IncludeTrace { get { return mbIncludeTrace;} }
        public string Separator { get { return mSeparator;} }

        string mSeparator;
        bool mbIncludeTrace;
    }

    public class ForeignPullChangesetCommentBuilder
    {
        public ForeignPullChangesetCommentBuilder(
            string traceabilityInfoFormat,
            string rootPath,
            string serverUri,
            TraceInfo traceInfo)
        {
            mRootPath = rootPath;
            mServerUri = serverUri;
            // Trace text is added only when trace info exists, asks for trace, and comes with a
            // non-empty format.
            mbIncludeTrace =
                traceInfo != null &&
                traceInfo.IncludeTrace &&
                !string.IsNullOrEmpty(traceabilityInfoFormat);
            // The separator goes in front of the format, so it counts toward the measured
            // traceability length.
            mTraceabilityInfoFormat = traceInfo != null ?
                traceInfo.Separator + traceabilityInfoFormat :
                string.Empty;
        }

        public string GetComment(int id, string comment)
        {
            return GetComment(id.ToString(), comment);
        }

        /// <summary>
        /// A null comment counts as empty. Without trace, the full cap is available to the comment.
        /// With trace, the formatted text's length is reserved first, and the text is appended
        /// after the comment, which may have been cut.
        /// </summary>
        internal string GetComment(string id, string comment)
        {
            if (comment == null)
                comment = string.Empty;

            if (!mbIncludeTrace)
                return GetReducedComment(comment, 0);

            string traceabilityInfo = GetTraceabilityInfo(id);

            comment = GetReducedComment(comment, traceabilityInfo.Length);
            return comment + traceabilityInfo;
        }

        string GetTraceabilityInfo(string id)
        {
            // The format may refer to {0} for the id, {1} for the root path and {2} for the server
            // URI.
            return string.Format(
                mTraceabilityInfoFormat,
                id, mRootPath, mServerUri);
        }

        string GetReducedComment(string comment, int traceabilityInfoLength)
        {
            if (!IsCommentTooLong(comment, traceabilityInfoLength))
                return comment;

            // Reserves the trace length plus 3 for the ellipsis. Example: with 50 trace characters
            // and a 980-character comment, the sum of 1030 reaches the cap, so CutComment is asked
            // for 947 characters, and "..." is added before the trace.
            int allowedCommentLength =
                PLASTIC_MAX_COMMENT_SIZE - (traceabilityInfoLength + 3);
            comment = Codice.Client.BaseCommands.Import.ImportComment.CutComment(
                comment,
                allowedCommentLength);
            return comment + "...";
        }

        bool IsCommentTooLong(string comment, int traceabilityInfoLength)
        {
            int commentLength = comment.Length + traceabilityInfoLength;
            // Uses >=, so a total of exactly 1000 already counts as too long.
            return commentLength >= PLASTIC_MAX_COMMENT_SIZE;
        }

        string mTraceabilityInfoFormat;
        string mRootPath;
        string mServerUri;
        bool mbIncludeTrace;

        const int PLASTIC_MAX_COMMENT_SIZE = 1000;
    }

}
