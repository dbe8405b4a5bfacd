/*
 * Swaps newly written tree files over a workspace's live tree and changes files using rename-based
 * backups, and moves corrupt tree files aside. UpdateTrees renames each live file to a .old copy
 * and moves the new files into place. On failure it puts the .old copies back before throwing an
 * UPDATE_WK_CONTENT_ERROR exception; on success the .old copies are deleted. Corrupt files are
 * renamed with a .bak suffix, or deleted if the rename fails.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.CM.WorkspaceServer
{
    internal static class WorkspaceSecureCopy
    {
        private const string CORRUPT_EXTENSION = ".bak";
        private const string OLD_VERSION_BACKUP_EXTENSION = ".old";

        internal static void SaveCorruptWorkspaceContent(
            WorkspaceInfo wkInfo, 
            string wkFile,
            string chgFile)
        {
            BackupCorruptTreeFile(wkFile);
            BackupCorruptTreeFile(chgFile);
        }

        internal static FileStamp UpdateTrees(
            WorkspaceInfo wkInfo,
            string newWkTreeContentPath,
            string newChgTreeContentPath,
            string wkTreeFilePath,
            string chgTreeFilePath)
        {
            // An empty new workspace tree path fails before any file is touched. An empty changes
            // path is allowed, and the live changes file is then deleted below.
            if (string.IsNullOrEmpty(newWkTreeContentPath))
            {
                throw CreateUpdateWorkspaceException(
                    wkInfo, new ArgumentException("New workspace content cannot be null"));
            }

            //first make a backup of the previous version
            string wkTreeBackupPath = wkTreeFilePath + OLD_VERSION_BACKUP_EXTENSION;
            try
            {
                CreateOldVersionBackup(wkTreeFilePath, wkTreeBackupPath);
            }
            catch (Exception ex)
            {
                throw CreateUpdateWorkspaceException(wkInfo, ex);
            }

            // If the changes backup fails, the workspace tree is renamed back so that both live
            // files stay as they were.
            string chTreeBackupPath = chgTreeFilePath + OLD_VERSION_BACKUP_EXTENSION;
            try
            {
                CreateOldVersionBackup(chgTreeFilePath, chTreeBackupPath);
            }
            catch (Exception ex)
            {
                TryRestoreVersion(wkTreeBackupPath, wkTreeFilePath);
                throw CreateUpdateWorkspaceException(wkInfo, ex);
            }

            //set the new version
            try
            {
                // Both moves are treated as one step: if either fails, both live files are removed
                // and their .old copies moved back.
                SetNewVersion(newWkTreeContentPath, wkTreeFilePath);
                SetNewVersion(newChgTreeContentPath, chgTreeFilePath);
            }
            catch (Exception ex)
            {
                TryRestoreVersion(wkTreeBackupPath, wkTreeFilePath);
                TryRestoreVersion(chTreeBackupPath, chgTreeFilePath);
                throw CreateUpdateWorkspaceException(wkInfo, ex);
            }

            // Failures here are only logged, since the new trees are already in place.
            TryCleanOldVersion(wkTreeBackupPath);
            TryCleanOldVersion(chTreeBackupPath);

            return new FileStamp(wkTreeFilePath);
        }

        /// <summary>
        /// Each call yields a distinct GUID-named path built by InitWkConfigFile for the workspace
        /// config folder.
        /// </summary>
        internal static string GetTmpFile(WorkspaceInfo wkInfo)
        {
            string fileId = Guid.NewGuid().ToString();
            return WorkspaceConfigFile.InitWkConfigFile(wkInfo, fileId);
        }

        /// <summary>
        /// There is nothing to back up when the live file does not exist. A stale backup is deleted
        /// first because File.Move throws when the destination already exists.
        /// </summary>
        static void CreateOldVersionBackup(string treeFile, string backupFile)
        {
            if (!File.Exists(treeFile))
                return;

            DeleteIfExists(backupFile);
            File.Move(treeFile, backupFile);
        }

        /// <summary>
        /// An empty new path means the tree should not exist, so the live file is deleted.
        /// </summary>
        static void SetNewVersion(string newTree, string tree)
        {
            if (string.IsNullOrEmpty(newTree))
            {
                DeleteIfExists(tree);
                return;
            }

            File.Move(newTree, tree);
        }

        /// <summary>
        /// Deletes whatever is at the live path, possibly a partly moved new file, then moves the
        /// backup back if there is one; only IOExceptions are caught and logged.
        /// </summary>
        static void TryRestoreVersion(string oldTree, string tree)
        {
            try
            {
                DeleteIfExists(tree);

                if (!File.Exists(oldTree))
                    return;

                File.Move(oldTree, tree);
            }
            catch(IOException ex)
            {
                mLog.ErrorFormat("The file '{0}' cannot been restored. Error:{1}", tree, ex.Message);
            }
        }

        static void TryCleanOldVersion(string tree)
        {
            try
            {
                DeleteIfExists(tree);
            }
            catch (IOException ex)
            {
                mLog.ErrorFormat("The old version file '{0}' cannot been removed. Error:{1}", tree, ex.Message);
            }
        }

        /// <summary>
        /// Renames the corrupt file to its .bak name, replacing an older .bak. If that fails, it
        /// tries to delete the file instead, and all errors are only logged.
        /// </summary>
        static void BackupCorruptTreeFile(string treeFile)
        {
            try
            {
                if (!File.Exists(treeFile))
                {
                    mLog.WarnFormat("The backup of the tree file {0} cannot be done since it doesn't exist.",
                        treeFile);
                    return;
                }

                string backupFile = treeFile + CORRUPT_EXTENSION;
                DeleteIfExists(backupFile);
                File.Move(treeFile, backupFile);
                return;
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Error doing the backup of the tree file {0}. Error: {1}",
                   treeFile, ex.Message);
            }

            try
            {
                DeleteIfExists(treeFile);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Error deleting the corrupted tree file {0} that cannot be moved to a backup." +
                    "Error: {1}",
                   treeFile, ex.Message);
            }
        }

        static void DeleteIfExists(string file)
        {
            if (!File.Exists(file))
                return;

            File.Delete(file);
        }

        static CmClientException CreateUpdateWorkspaceException(WorkspaceInfo wkInfo, Exception e)
        {
            return new CmClientException(
                e, "UPDATE_WK_CONTENT_ERROR", wkInfo.ClientPath, e.Message);
        }

        static readonly ILog mLog = LogManager.GetLogger("WorkspaceDataStore");
    }
}
