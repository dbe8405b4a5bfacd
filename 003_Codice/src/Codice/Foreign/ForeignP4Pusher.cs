/*
 * Writes changesets into p4 for a push sync through a temporary client workspace that is created
 * on first use. Each changeset goes through PrepareCommit, which lays files out under the client
 * root and opens them with the provider. It then goes to Commit, which submits with the
 * changeset's comment, author and timestamp and clears the workspace, or to AbandonCommit, which
 * only clears it. Commit depends on PrepareCommit having set mCurrentChangeSet. Intialize runs
 * lazily and sets up the temp folder, the contents storage and the client. Dispose removes the
 * client and the folder unless told to keep them.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Foreign.P4;
using Codice.Foreign.P4.Tasks.CommandLine;
using Codice.LogWrapper;

namespace Codice.Foreign
{
    public class ForeignP4Pusher : ForeignSCM, IForeignPusher
    {
        /// <summary>
        /// Fails fast with CmException if p4 is missing; no p4 client is created until
        /// GetNewDiskFilePath or PrepareCommit is called.
        /// </summary>
        public static ForeignP4Pusher Build(
            int foreignHead,
            string serverUri,
            string basePath,
            string user,
            string password,
            bool bBypassMetadataToComment,
            string commentSeparator,
            string customTmpWkPath,
            bool bIsCaseInsensitive,
            bool bDontRemoveWorkspace,
            bool bContinueOnP4Error,
            int threads)
        {
            EnsureP4CommandLineIsAvailable.Check();

            return new ForeignP4Pusher(
                foreignHead,
                serverUri,
                basePath,
                user,
                password,
                bBypassMetadataToComment,
                commentSeparator,
                customTmpWkPath,
                bIsCaseInsensitive,
                bDontRemoveWorkspace,
                bContinueOnP4Error,
                threads);
        }

        /// <summary>
        /// Set once by Intialize; it prevents repeated setup and tells DoDispose whether there is
        /// anything to remove.
        /// </summary>
        bool mbIsInitialized = false;
        /// <summary>
        /// When true, author and date are written into the comment and no admin check is made.
        /// Otherwise Submit is asked to keep them, which the permission check requires admin or
        /// super-user rights for.
        /// </summary>
        bool mbHasToBypassMetadataIntoComments = false;
        bool mbIsCaseInsensitive = false;
        bool mbRemoveWorkspace = true;

        ForeignP4Pusher(
            int foreignHead,
            string serverUri,
            string basePath,
            string user,
            string password,
            bool bBypassMetadataToComment,
            string commentSeparator,
            string customTmpWkPath,
            bool bIsCaseInsensitive,
            bool bDontRemoveWorkspace,
            bool bContinueOnP4Error,
            int threads)
            : base(foreignHead, serverUri, basePath)
        {
            mProvider = new P4Provider(serverUri, basePath, user, password, bContinueOnP4Error, threads);
            mUser = user;
            mPassword = password;
            mbHasToBypassMetadataIntoComments = bBypassMetadataToComment;
            mbRemoveWorkspace = !bDontRemoveWorkspace;
            mCommentSeparator = commentSeparator;
            mbIsCaseInsensitive = bIsCaseInsensitive;
            mCustomTmpWkPath = customTmpWkPath;

            mExecAttributeSetter = new P4ExecutionAttributeSetter(mProvider);
        }

        /// <summary>
        /// Gives callers a path where they place file contents. SetFileContents later moves that
        /// file into the workspace, so it no longer exists after staging.
        /// </summary>
        public string GetNewDiskFilePath()
        {
            Intialize();
            return mContentsStorage.GetNewTmpFilePath();
        }

        /// <summary>
        /// Stages changes in list order. Edits, moves, directory deletes and protection changes act
        /// on the workspace at once, while added and deleted files are collected and sent in two
        /// batch calls at the end. Every path that is edited, deleted or moved is first updated
        /// through the provider.
        /// </summary>
        public void PrepareCommit(
            PlasticChangeset changeset, List<ForeignChange> changes)
        {
            Intialize();

            List<string> filesToAdd = new List<string>();
            List<string> filesToDelete = new List<string>();

            mCurrentChangeSet = changeset;

            foreach (ForeignChange change in changes)
            {
                string changePath = GetWorkspacePath(change.Path);
                string parentDir = Path.GetDirectoryName(changePath);

                // some perforce commands (add, change, ...) do not create intermediate folders, so we must do it
                Directory.CreateDirectory(parentDir);

                switch (change.Type)
                {
                    case ForeignChangeType.AddDirectory:
                        break;
                    case ForeignChangeType.AddFile:
                        SetFileContents((change as ForeignChangeData), changePath);
                        filesToAdd.Add(changePath);
                        break;
                    case ForeignChangeType.Change:
                        // Update, then Checkout, so the file is synced and opened for edit before
                        // its contents are overwritten.
                        mProvider.Update(changePath);
                        mProvider.Checkout(changePath);
                        SetFileContents((change as ForeignChangeData), changePath);
                        break;
                    case ForeignChangeType.CopyDirectory:
                    case ForeignChangeType.CopyFile:
                        // Any copy aborts the whole staging with NotImplementedException.
                        throw new NotImplementedException(
                            "The copied of items is not currently implemented");
                    case ForeignChangeType.DeleteDirectory:
                        // The folder form ends in the separator plus "...", the p4 wildcard for
                        // everything below the folder.
                        string deletedFolderPath = GetWorkspacePath(change.Path, true);
                        mProvider.Update(deletedFolderPath);
                        mProvider.DeleteDirectory(deletedFolderPath);
                        break;
                    case ForeignChangeType.DeleteFile:
                        mProvider.Update(changePath);
                        filesToDelete.Add(changePath);
                        break;
                    case ForeignChangeType.MoveDirectory:
                        ForeignChangeMove moveDir = change as ForeignChangeMove;
                        DoMove(moveDir, true);
                        break;
                    case ForeignChangeType.MoveFile:
                        ForeignChangeMove moveFile = change as ForeignChangeMove;
                        DoMove(moveFile, false);
                        break;
                    case ForeignChangeType.FsProtectionChange:
                        mExecAttributeSetter.UpdateExecutionAttribute(
                            (ForeignChangeFsProtectionChange)change,
                            changePath);
                        break;
                }
            }

            // Adds are sent before deletes, and only after every other change in the list has been
            // applied.
            mProvider.Add(filesToAdd);
            mProvider.Delete(filesToDelete);
        }

        public void CheckCommit()
        {
        }

        public int Commit()
        {
            // An empty or null comment is replaced by EMPTY_COMMENT. Submit receives the previous
            // head and the bypass flag.
            string comment = string.IsNullOrEmpty(mCurrentChangeSet.Comment) ?
                EMPTY_COMMENT : mCurrentChangeSet.Comment;

            if (mbHasToBypassMetadataIntoComments)
                comment = BuildCommentWithMetadata(comment, mCommentSeparator);

            int newHead = mProvider.Submit(
                mForeignHead,
                comment, mCurrentChangeSet.Author, mCurrentChangeSet.Timestamp,
                mbHasToBypassMetadataIntoComments);

            Cleanup();

            // The new head is stored only after Cleanup succeeds, so if Cleanup throws,
            // mForeignHead keeps its old value.
            mForeignHead = newHead;
            return newHead;
        }

        public void AbandonCommit()
        {
            Cleanup();
        }

        public void Dispose()
        {
            DoDispose();
        }

        /// <summary>
        /// Each instance uses a new GUID as its client name. Without a custom path the temp root is
        /// the system temp folder plus that name, and the client root is its "p4wk" subfolder.
        /// </summary>
        void Intialize()
        {
            if (mbIsInitialized)
                return;

            // Checked before any folder or client exists, so a permission failure leaves nothing
            // to clean up.
            CheckPermissionsToUpdateP4Metadata();

            string clientName = Guid.NewGuid().ToString();

            mBaseTmpFolder = GetBaseTmpFolder(clientName);

            mContentsStorage = new BranchPusherContentsStorage(mBaseTmpFolder);

            mP4ClientRootPath = Path.Combine(mBaseTmpFolder, P4_SYNC_CLIENT_FOLDER_NAME);

            string streamSpec = mProvider.GetUnderlyingStreamSpec(mbIsCaseInsensitive);

            mP4Client = mProvider.CreateWorkspace(clientName, mP4ClientRootPath, streamSpec);

            mbIsInitialized = true;
        }

        void CheckPermissionsToUpdateP4Metadata()
        {
            if (mbHasToBypassMetadataIntoComments)
                return;

            if (!mProvider.IsAdminOrSuperUser())
                throw new UnauthorizedAccessException(ERROR_NO_PERMISSIONS);
        }

        string GetBaseTmpFolder(string clientName)
        {
            return string.IsNullOrEmpty(mCustomTmpWkPath) ?
                Path.Combine(Path.GetTempPath(), clientName) : mCustomTmpWkPath;
        }

        /// <summary>
        /// Deletes the client root with read-only attributes cleared, recreates it empty for the
        /// next changeset, and resets the contents storage.
        /// </summary>
        void Cleanup()
        {
            if (Directory.Exists(mP4ClientRootPath))
                SyncDiskWorkbench.DeleteWorkspaceDirectory(mP4ClientRootPath);

            // git like, p4 needs the destination folder to exists
            if (!Directory.Exists(mP4ClientRootPath))
                Directory.CreateDirectory(mP4ClientRootPath);

            mContentsStorage.Reset();
        }

        /// <summary>
        /// Does nothing unless Intialize ran. The finally still deletes the temp folder when
        /// clearing storage or deleting the client throws; with bDontRemoveWorkspace, both the
        /// client and the folder are kept.
        /// </summary>
        void DoDispose()
        {
            if (!mbIsInitialized)
                return;

            try
            {
                mContentsStorage.Clear();

                if (mbRemoveWorkspace)
                    mProvider.DeleteWorkspace(mP4Client);
            }
            finally
            {
                if (mbRemoveWorkspace &&
                    Directory.Exists(mBaseTmpFolder))
                    SyncDiskWorkbench.DeleteWorkspaceDirectory(mBaseTmpFolder);
            }
        }

        string GetWorkspacePath(string changePath)
        {
            return GetWorkspacePath(changePath, false);
        }

        /// <summary>
        /// Example on Windows: "/src/a.txt" is rooted, so it is trimmed to "src/a.txt", becomes
        /// "src\a.txt" and is combined as "&lt;client root&gt;\src\a.txt"; as a folder it gets
        /// "\..." appended.
        /// </summary>
        string GetWorkspacePath(string changePath, bool bIsFolder)
        {
            // pull->push module -- in pull: changePath is sent relative to the repo, path only exists
            // as absolute in the git module. This way the branch to be pushed now must be operated
            // as relative
            if (Path.IsPathRooted(changePath))
            {
                changePath = changePath.TrimStart(new char[]
                { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            }

            if (Environment.OSVersion.Platform == PlatformID.Win32NT ||
                Environment.OSVersion.Platform == PlatformID.Win32S ||
                Environment.OSVersion.Platform == PlatformID.Win32Windows)
            {
                // On Windows we still need to replace
                // it with its native separator character
                changePath = changePath.Replace('/', '\\');
            }

            string result = Path.Combine(mP4ClientRootPath, changePath);

            if (!bIsFolder)
                return result;

            return string.Format("{0}{1}...", result, Path.DirectorySeparatorChar);
        }

        void SetFileContents(ForeignChangeData change, string dstPath)
        {
            // Missing content is logged and stops staging of the changeset.
            if (!File.Exists(change.DataPath))
            {
                mLog.ErrorFormat(
                    "Contents of path [{0}] not found: [{1}].",
                    change.Path, change.DataPath);
                throw new FileNotFoundException(
                    string.Format("Contents of path [{0}] not found.", change.Path),
                    change.DataPath);
            }

            // MoveContentsFile deletes any file already at dstPath first, then moves the contents
            // file, which is gone afterwards.
            SyncDiskWorkbench.MoveContentsFile(change.DataPath, dstPath);
        }

        void DoMove(ForeignChangeMove move, bool bIsFolder)
        {
            string srcPath = GetWorkspacePath(move.SourcePath, bIsFolder);
            string dstPath = GetWorkspacePath(move.DestinationPath, bIsFolder);

            // The source is updated first so it is present in the workspace when the provider
            // moves it.
            mProvider.Update(srcPath);
            mProvider.Move(srcPath, dstPath);
        }

        string BuildCommentWithMetadata(string comment, string commentSeparator)
        {
            // Example: comment "fix", separator " | " and author "dev" give "fix | Changeset
            // created in ... by 'dev' on" followed by the timestamp converted to local time in the
            // sortable "s" format.
            return string.Format(METADATA_ON_COMMENT_FORMAT,
                comment, commentSeparator, mCurrentChangeSet.Author, mCurrentChangeSet.Timestamp.ToLocalTime().ToString("s"));
        }

        P4Provider mProvider;
        string mCommentSeparator;
        string mUser;
        string mPassword;
        string mCustomTmpWkPath;
        string mBaseTmpFolder;
        string mP4ClientRootPath;

        P4Workspace mP4Client;

        PlasticChangeset mCurrentChangeSet;
        BranchPusherContentsStorage mContentsStorage;

        P4ExecutionAttributeSetter mExecAttributeSetter;

        const string P4_SYNC_CLIENT_FOLDER_NAME = "p4wk";
        const string EMPTY_COMMENT = "EMPTY COMMENT IN PLASTICSCM";
        const string ERROR_NO_PERMISSIONS =
            "The user specified for sync process hasn't got enough privileges on" +
            " perforce to preserve the user name and the date of changesets pushed from PlasticSCM." +
            "Super-user or admin permissions are required. " +
            "Also, you can use the '--bypassmetadatatocomment' flag to push changesets to perforce " +
            "writing the user name and date on the perforce changelist comment.";

        const string METADATA_ON_COMMENT_FORMAT =
            "{0}{1}Changeset created in PlasticSCM by '{2}' on {3}";

        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
