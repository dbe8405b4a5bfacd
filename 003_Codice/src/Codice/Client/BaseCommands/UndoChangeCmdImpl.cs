/*
 * Reverts local changes on the given paths. Cloaked paths are skipped, and every other path must
 * exist on disk and be under version control. Checked-out items are collected and undone together
 * in one undo-checkout pass at the end. A file that is not checked out but differs from its
 * workspace data is overwritten by a forced, silent update. Errors for one path are reported
 * through the notifier and do not stop the other paths.
 */
using System;
using System.IO;
using System.Collections.Generic;

using CmConnection = Codice.Client.Common.CmConnection;
using CmException = Codice.CM.Common.CmException;
using ClientConfig = Codice.Client.Common.ClientConfig;
using GlobalConfig = Codice.Client.BaseCommands.Config.GlobalConfig;
using IProgressNotifier = Codice.Client.Commands.IProgressNotifier;
using IWorkspaceTreeHandler = Codice.Client.Commands.IWorkspaceTreeHandler;
using IWorkspaceWkNodeFinder = Codice.Client.Commands.IWorkspaceWkNodeFinder;
using LockingOperationType = Codice.CM.Common.LockingOperationType;
using PathHelper = Codice.Client.Common.PathHelper;
using Platform = Codice.Client.Common.Platform;
using UpdateFlags = Codice.Client.Commands.UpdateFlags;
using WorkspaceInfo = Codice.CM.Common.WorkspaceInfo;
using WorkspaceTreeNode = Codice.Client.Commands.WkTree.WorkspaceTreeNode;

namespace Codice.Client.BaseCommands
{
    public class UndoChangeCmdImpl : CmdImpl
    {
        public UndoChangeCmdImpl(
            Codice.Client.Commands.ICmdNotifier notifier)
            : base(notifier)
        {
        }

        public void UndoChange(
            WorkspaceInfo wkInfo,
            string[] paths)
        {
            // Paths matched by the cloaked rules of the global configuration are skipped silently,
            // without any error being reported.
            CloakedFilesFilter cloakedFilesFilter =
                new CloakedFilesFilter(
                    GlobalConfig.Instance, true);

            List<string> itemsNeedUnco = new List<string>();
            // One update command object serves every path in the loop.
            updImpl = new UpdateCmdImpl(mCmdNotifier);

            foreach (string path in paths)
            {
                string localPath = Platform.GetPath(path);

                if (cloakedFilesFilter.IsCloaked(localPath))
                {
                    continue;
                }

                DoUndoChange(wkInfo, localPath, itemsNeedUnco);
            }

            if (itemsNeedUnco.Count > 0)
                ResolvePendingUnDoCo(itemsNeedUnco);
        }

        void DoUndoChange(
            WorkspaceInfo wkInfo,
            string path,
            IList<string> itemsNeedUnco)
        {
            try
            {
                // bIsFile is kept because only files can be reverted by the update further down; a
                // directory reaches that point only to be rejected.
                bool bIsFile = File.Exists(path);

                if (!bIsFile)
                {
                    if (!Directory.Exists(path))
                    {
                        throw new CmException(
                            "ITEM_NOT_FOUND", path);
                    }
                }

                IWorkspaceTreeHandler workspaceTreeInfo =
                    CmConnection.Get().GetWorkspaceTreeHandler();

                WorkspaceTreeNode wkTreeNode = workspaceTreeInfo.GetWorkspaceTree(
                    wkInfo,
                    path);

                if (wkTreeNode == null)
                {
                    throw new CmException(
                        "CMD_ERROR_PRIVATE_ITEM", path);
                }

                // Checked-out items are not updated here; they are left to the undo-checkout pass
                // that runs after the loop.
                if (wkTreeNode.RevInfo.CheckedOut)
                {
                    itemsNeedUnco.Add(path);
                    return;
                }

                bool bIsChanged = ChangedFileChecker.IsChanged(
                    wkTreeNode.LocalInfo,
                    path,
                    wkInfo.IsDynamic,
                    false);

                // A directory, or a file whose content matches its workspace data, has nothing to
                // revert and is reported as an error for that path.
                if (!bIsFile || !bIsChanged)
                    throw new CmException(
                        "CMD_ERROR_ITEM_IN_CI", path);

                UpdateFlags flags = UpdateFlags.Forced | UpdateFlags.Silent;

                updImpl.Update(path, flags);

                DisplayObject(path);
            }
            catch (Exception e)
            {
                // Catching here keeps one bad path from aborting the rest of the list.
                NotifyException(e, path);
            }
        }

        void ResolvePendingUnDoCo(
            IList<string> itemsNeedUnco)
        {
            if (itemsNeedUnco == null ||
                itemsNeedUnco.Count == 0)
                return;

            Codice.Client.Commands.IWorkspaceHandler wkInfoHandler =
                CmConnection.Get().GetWorkspaceHandler();

            // The workspace of the first queued path is used for the whole batch.
            WorkspaceInfo wkInfo =
                wkInfoHandler.GetWorkspaceFromPath(itemsNeedUnco[0]);

            UndoCheckoutCmdImpl undoCheckoutCmd =
                new UndoCheckoutCmdImpl(wkInfo, mCmdNotifier, null);

            undoCheckoutCmd.UndoCheckout(itemsNeedUnco,
                null, Commands.UndoCheckoutModifiers.None);
        }

        /// <summary>
        /// Set on each UndoChange call and used by DoUndoChange for every path.
        /// </summary>
        protected UpdateCmdImpl updImpl;
    }
}
