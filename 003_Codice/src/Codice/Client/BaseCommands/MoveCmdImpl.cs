/*
 * Moves or renames a workspace item, recording the move in the workspace and optionally moving it
 * on disk too. Move checks the destination path length, resolves symbolic link paths and rejects
 * cloaked items. It then decides whether a disk move is needed, and CheckMoveOnDisk validates it
 * and may rewrite the destination. DoMove records the move inside a main workspace transaction and
 * then moves the item on disk. It creates, commits or rolls back that transaction only when no
 * transaction already existed. A disk failure inside a transaction that already existed is undone
 * by recording the reverse move.
 */
using System;
using System.IO;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer;
using Codice.CM.WorkspaceServer.DataStore;
using Codice.CM.Interfaces;
using Codice.CM.Common.Mount;


namespace Codice.Client.BaseCommands
{
    public class MoveCmdImpl : CmdImpl
    {
        public MoveCmdImpl(ICmdNotifier notifier) : base(notifier){}

        public void Move(WorkspaceInfo wkInfo, string src, string dst, MoveModifiers options)
        {
            ArgumentsCheck.CheckFieldSize(
                dst,
                LocalizedField.GetDestinationField(),
                ArgumentsCheck.DB_SIZE_PATH_FIELD
            );

            // Computed from the raw arguments, before symlink resolution changes them.
            bool isRenaming = src != dst;

            src = Platform.GetSymLinkPath(src);
            dst = Platform.GetSymlinkPathAndPreserveName(dst);

            CheckCloaked(src, dst, options);

            bool bMoveOnDisk = ContainsOption(options, MoveModifiers.MoveOnDisk);

            // Note: even in MacOS affects FAT32 filesystems (for example
            // external USB flash drives formatted with Mac or Windows formats).
            if (PathHelper.IsCaseInsensitiveFs())
            {
                // On case-insensitive filesystems, a disk move also needs the raw and resolved
                // paths to differ. For example, src "Foo.txt" and dst "Foo.txt" turn the disk move
                // off even if MoveOnDisk was requested.
                bMoveOnDisk =
                    bMoveOnDisk && (isRenaming && src != dst);
            }

            if (bMoveOnDisk)
            {
                // dst is passed by reference because moving onto an existing loaded directory
                // rewrites it to a path inside that directory. Both DoMove and the final message
                // use the rewritten path.
                PrepareMoveOnDisk(
                    src,
                    ref dst,
                    wkInfo,
                    ContainsOption(options, MoveModifiers.ThrowExOnPrivateDst));
            }

            CmAssert.CheckCmNull(wkInfo, "ISNOT_WK", src);

            DoMove(src, dst, bMoveOnDisk, options, wkInfo);

            // Nothing is reported when there is no notifier or when the Silent option is set.
            if (mCmdNotifier == null ||
                ContainsOption(options, MoveModifiers.Silent))
                return;

            mCmdNotifier.NotifyMessage(
                string.Format(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CmdMoved),
                    src,
                    dst));
        }

        /// <summary>
        /// Validates the disk move and, when the destination's parent is not under workspace
        /// control (or the destination exists without a workspace entry), marks the destination as
        /// private.
        /// </summary>
        internal static void PrepareMoveOnDisk(
            string src,
            ref string dst,
            WorkspaceInfo wkInfo,
            bool bThrowExOnPrivateDst)
        {
            MoveCheckInfo insertedToDest = CheckMoveOnDisk(
                src, ref dst, wkInfo, bThrowExOnPrivateDst);

            if (insertedToDest.bHasToMarkDstAsPrivate)
                BaseServices.MarkAsPrivate(dst);
        }

        /// <summary>
        /// Returns true only when the destination would need marking as private, both source and
        /// destination are files, and their contents hash the same; in that case it is left
        /// unmarked. In every other case it returns false, marking the destination private if
        /// required.
        /// </summary>
        internal static bool PrepareMoveOnDiskPreservingData(
            string src,
            ref string dst,
            WorkspaceInfo wkInfo)
        {
            MoveCheckInfo insertedToDest = CheckMoveOnDisk(
                src, ref dst, wkInfo, false);

            if (!insertedToDest.bHasToMarkDstAsPrivate)
                return false;

            if (insertedToDest.bSrcIsFile && insertedToDest.bDstIsFile)
            {
                if (HaveSameFileData(src, dst, wkInfo))
                    return true;
            }

            BaseServices.MarkAsPrivate(dst);
            return false;
        }

        class MoveCheckInfo
        {
            internal bool bHasToMarkDstAsPrivate;
            internal bool bSrcIsFile;
            internal bool bDstIsFile;
        }

        /// <summary>
        /// The workspace root counts as an existing directory without touching the disk. The check
        /// throws when neither path exists, when the destination's parent directory is missing, or
        /// when the destination would sit inside the source. It also throws when source and
        /// destination are the same string; this comparison is case-sensitive. With
        /// bThrowExOnPrivateDst set, an uncontrolled parent or an already existing destination
        /// throws instead of being marked private. The returned file flags come from the original
        /// destination, even if dst is later rewritten.
        /// </summary>
        static MoveCheckInfo CheckMoveOnDisk(
            string src,
            ref string dst,
            WorkspaceInfo wkInfo,
            bool bThrowExOnPrivateDst)
        {
            bool bHasToMarkDstAsPrive = false;

            bool bIsSrcDir;
            bool bSrcExists = PathExists(src, out bIsSrcDir);

            bool bIsDstDir = PathHelper.IsSamePath(dst, wkInfo.ClientPath);
            bool bDstExists = bIsDstDir || PathExists(dst, out bIsDstDir);

            if (!bSrcExists && !bDstExists)
            {
                throw new CmException(
                    "CMD_ITEM_DOES_NOT_EXIST", src);
            }

            string parentPath =
                Path.GetDirectoryName(dst);

            // if dst is a drive we have no string on the Directory name
            if (parentPath == null)
                parentPath = dst;

            if (!Directory.Exists(parentPath))
            {
                throw new CmException(
                    "CMD_ITEM_DOES_NOT_EXIST", parentPath);
            }

            bool bIsDstDirAlreadyLoaded =
                bIsDstDir && GetWorkspaceTreeNodeFromPath(wkInfo, dst) != null;

            if (GetWorkspaceTreeNodeFromPath(wkInfo, parentPath) == null &&
                !bIsDstDirAlreadyLoaded)
            {
                if (bThrowExOnPrivateDst)
                    throw new CmException(
                        "CMD_DIR_PRIVATE", parentPath);

                bHasToMarkDstAsPrive = true;
            }

            bool bIsDstCaseInsensitiveFsWithSameNameSrc =
                PathHelper.IsCaseInsensitiveFsSameName(src, dst);

            bool bIsDstDirAlreadyLoadedAndNotCaseInsensitiveRenameSrc =
                bIsDstDirAlreadyLoaded && !bIsDstCaseInsensitiveFsWithSameNameSrc;

            // Moving onto a directory the workspace already controls means moving into it. For
            // example, src "wk/src/a.txt" and dst "wk/docs" become dst "wk/docs/a.txt". A
            // case-only rename of the same item is not redirected.
            if (bIsDstDirAlreadyLoadedAndNotCaseInsensitiveRenameSrc)
            {
                // CM-13296: Directory got moved into current directory instead of new directory
                string srcName = Path.GetFileName(src);
                dst = Path.Combine(dst, srcName);
            }

            if (bDstExists &&
                !bIsDstDirAlreadyLoadedAndNotCaseInsensitiveRenameSrc &&
                bSrcExists)
            {
                if (!bIsDstCaseInsensitiveFsWithSameNameSrc)
                {
                    if (bThrowExOnPrivateDst)
                        throw new CmException(
                            "DESTINATION_ALREADY_EXIST",
                            Path.GetFullPath(dst));
                }

                // An existing destination with no workspace entry is a private item, so it is
                // flagged for marking as private.
                if (!bThrowExOnPrivateDst && GetWorkspaceTreeNodeFromPath(wkInfo, dst) == null)
                {
                    bHasToMarkDstAsPrive = true;
                }
            }

            if (bSrcExists && PathHelper.IsParentOf(src, dst))
            {
                throw new CmException(
                    "CMD_CANT_MOVE_DST_IS_SUBFOLDER_SRC",
                    src, dst);
            }

            if (src.Equals(dst))
            {
                throw new CmException(
                    "CMD_CANT_MOVE_SAME_PATH", dst);
            }

            MoveCheckInfo result = new MoveCheckInfo();
            result.bDstIsFile = !bIsDstDir;
            result.bSrcIsFile = !bIsSrcDir;
            result.bHasToMarkDstAsPrivate = bHasToMarkDstAsPrive;
            return result;
        }

        /// <summary>
        /// Directories are tested first so bIsDir is set. Otherwise the path exists if it is a file
        /// or Platform.IsSymlink reports a symbolic link.
        /// </summary>
        static bool PathExists(string path, out bool bIsDir)
        {
            bIsDir = false;
            if (Directory.Exists(path))
            {
                bIsDir = true;
                return true;
            }

            return File.Exists(path) || Platform.IsSymlink(path);
        }

        /// <summary>
        /// A dynamic workspace without the MoveOnDisk option returns without doing anything. The
        /// option is checked here, not the moveOnDisk argument.
        /// </summary>
        static void DoMove(
            string src, string dst,
            bool moveOnDisk,
            MoveModifiers options,
            WorkspaceInfo wkInfo)
        {
            if (wkInfo.IsDynamic &&
                !ContainsOption(options, MoveModifiers.MoveOnDisk))
                return;

            WorkspaceTreeNode srcNode = GetWorkspaceTreeNodeFromPath(wkInfo, src);
            CmAssert.CheckCmNull(srcNode, "CANT_LOCATE_REVISION_FOR_ITEM", src);

            // A case-only rename on a case-insensitive filesystem whose workspace entry already
            // has the new name needs only the disk rename; the workspace entry is left as it is.
            if (PathHelper.IsCaseInsensitiveFsSameName(src, dst) &&
                srcNode.Name == Path.GetFileName(dst))
            {
                if (wkInfo.IsDynamic || src.Equals(dst))
                    throw new CmException("CMD_CANT_MOVE_SAME_PATH", dst);

                if (moveOnDisk)
                    BaseServices.MoveOnDisk(src, dst);

                return;
            }

            string configFilePath = WorkspaceConfigFile.GetWkConfigPath(wkInfo);
            // Moving an item onto the workspace configuration file path is rejected as an existing
            // destination.
            if (dst.Equals(configFilePath))
            {
                throw new CmException("DESTINATION_ALREADY_EXIST", dst);
            }

            ITransactionManager txnManager = TransactionManager.Get();

            // A transaction that already exists belongs to the caller, so this method only commits
            // or rolls back one it created itself.
            bool bWasPreviousTxn = txnManager.ExistsMainWorkspaceTransaction(wkInfo);
            if (!bWasPreviousTxn)
                txnManager.CreateMainWorkspaceTransaction(wkInfo, LockingOperationType.Move);

            try
            {
                MoveInWorkspace(wkInfo, src, dst);

                if (!moveOnDisk)
                {
                    if (!bWasPreviousTxn)
                        txnManager.CommitMainWorkspaceTransaction(wkInfo);

                    return;
                }

                try
                {
                    BaseServices.MoveOnDisk(src, dst);
                }
                catch
                {
                    // Inside the caller's transaction, the recorded move is reversed by hand,
                    // because the rollback below only covers a transaction this method created.
                    if (bWasPreviousTxn)
                        MoveInWorkspace(wkInfo, dst, src);

                    throw;
                }

                if (!bWasPreviousTxn)
                    txnManager.CommitMainWorkspaceTransaction(wkInfo);
            }
            catch
            {
                if (!bWasPreviousTxn)
                    txnManager.RollbackMainWorkspaceTransaction(wkInfo);

                throw;
            }
        }

        /// <summary>
        /// Records the move in workspace metadata only; the file system is not touched here.
        /// </summary>
        static void MoveInWorkspace(WorkspaceInfo wkInfo, string src, string dst)
        {
            IOperationsHandler opHandler =
                CmConnection.Get().GetOperationsHandler();

            opHandler.OpMove(wkInfo, src, dst, OpMoveOptions.None);
        }

        internal static void MoveOnDisk(string src, string dst)
        {
            BaseServices.MoveOnDisk(src, dst);
        }

        /// <summary>
        /// Both source and destination are tested against the cloaking rules from the global
        /// configuration, unless SkipCloakedCheck is set.
        /// </summary>
        void CheckCloaked(
            string src, string dst, MoveModifiers options)
        {
            if (ContainsOption(options, MoveModifiers.SkipCloakedCheck))
                return;

            var cloakedFilesFilter = new CloakedFilesFilter(GlobalConfig.Instance, true);
            if (cloakedFilesFilter.IsCloaked(src))
                throw new CmClientException("CLOAKED_SRC_CANNOT_BE_MOVED", src);

            if (cloakedFilesFilter.IsCloaked(dst))
                throw new CmClientException("CLOAKED_DST_CANNOT_BE_MOVED", dst);
        }

        static bool HaveSameFileData(string src, string dst, WorkspaceInfo wkInfo)
        {
            WorkspaceTreeNode srcNode = GetWorkspaceTreeNodeFromPath(wkInfo, src);

            // A checked-out file may have been edited, so its hash is recomputed from disk with
            // the stored algorithm; otherwise the stored revision hash is used. The destination is
            // hashed with the same algorithm so the two hashes can be compared.
            HashInfo dataHash = srcNode.RevInfo.CheckedOut ?
                BaseServices.CalcHashInfo(src, wkInfo.IsDynamic, srcNode.RevInfo.Hash.HashAlgorithm) :
                srcNode.RevInfo.Hash;

            HashInfo dstHash = BaseServices.CalcHashInfo(dst, wkInfo.IsDynamic, dataHash.HashAlgorithm);

            return dataHash.Equals(dstHash);
        }

        /// <summary>
        /// True only when every bit of option is set. For example, with MoveOnDisk|Silent, asking
        /// for Silent gives true.
        /// </summary>
        static bool ContainsOption(MoveModifiers options, MoveModifiers option)
        {
            return (options & option) == option;
        }

        static WorkspaceTreeNode GetWorkspaceTreeNodeFromPath(
            WorkspaceInfo wkInfo, string path)
        {
            return CmConnection.Get().GetWorkspaceTreeHandler().
                WkGetWorkspaceTreeNode(wkInfo, path);
        }
    }
}
