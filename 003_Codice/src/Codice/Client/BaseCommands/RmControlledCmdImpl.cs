/*
 * Removes controlled items from a workspace. Each entry point resolves the paths to workspace tree
 * nodes, may drop cloaked items and check out parent directories, asks the operations handler to
 * remove the items, and, for dynamic workspaces that keep the files, requests their content. All
 * of this runs inside a main workspace transaction, which a method creates, commits or rolls back
 * only if none already existed. On-disk deletion happens only after that transaction is committed.
 * The helpers share the caller's path list and change it in place, removing or clearing failed
 * entries and reporting them as ItemError, so each later step sees only the surviving paths.
 * DontThrowOnError switches the helpers from throwing to collecting errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.WorkspaceServer;
using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;


namespace Codice.Client.BaseCommands
{
    public class RmControlledCmdImpl : CmdImpl
    {
        public RmControlledCmdImpl(ICmdNotifier notifier) : base(notifier) { }

        /// <summary>
        /// Same as DeleteFromWorkspace with no progress object, so on-disk deletions report no
        /// progress.
        /// </summary>
        public static List<ItemError> Delete(
            WorkspaceInfo wkInfo, List<string> paths, DeleteModifiers options)
        {
            return DeleteFromWorkspace(wkInfo, paths, options, null);
        }

        /// <summary>
        /// Runs the same pipeline as DeleteFromWorkspace for one path, but errors collected by the
        /// steps are not returned. The out flag is set to true on every early exit where nothing
        /// remains to delete. It is false only when DeleteOnDisk leaves the item, for example a
        /// changed file kept by PreserveChanged.
        /// </summary>
        public static void DeleteSingleItem(
            WorkspaceInfo wkInfo, 
            string path,
            DeleteModifiers options,
            out bool bIsItemRemovedFromDisk)
        {
            // The converted path is used both for the tree lookup and for the later on-disk
            // deletion.
            path = Platform.GetSymLinkPath(path);

            List<WorkspaceTreeNode> wkNodes;
            ITransactionManager transactionManager = TransactionManager.Get();
            // Joining an existing transaction lets an outer operation own commit and rollback.
            // This call only finishes transactions it created itself.
            bool existingTransaction = transactionManager.ExistsMainWorkspaceTransaction(wkInfo);
            if (!existingTransaction)
                transactionManager.CreateMainWorkspaceTransaction(wkInfo, LockingOperationType.Delete);

            try
            {
                List<string> resultPaths;
                List<ItemError> privatePaths;
                GetWorkspaceNodes(wkInfo, new List<string> { path }, options,
                    out wkNodes, out resultPaths, out privatePaths);

                // An empty result means the path is not in the workspace and DontThrowOnError is
                // set. Without that option GetWorkspaceNodes throws instead.
                if (resultPaths.Count == 0)
                {
                    bIsItemRemovedFromDisk = true;
                    if (!existingTransaction)
                        transactionManager.RollbackMainWorkspaceTransaction(wkInfo);
                    return;
                }

                if (!ContainsOption(options, DeleteModifiers.SkipCloakedCheck))
                {
                    List<ItemError> cloakedItems;
                    FilterCloaked(wkInfo, resultPaths, options, out cloakedItems);
                    privatePaths.AddRange(cloakedItems);
                    if (resultPaths.Count == 0)
                    {
                        bIsItemRemovedFromDisk = true;
                        if (!existingTransaction)
                            transactionManager.RollbackMainWorkspaceTransaction(wkInfo);
                        return;
                    }
                }

                bool bDontThrowOnError = ContainsOption(options, DeleteModifiers.DontThrowOnError);

                if (ContainsOption(options, DeleteModifiers.CheckOutParent))
                {
                    List<ItemError> checkoutErrors;
                    CheckoutParents(wkInfo, resultPaths, bDontThrowOnError, out checkoutErrors);
                    privatePaths.AddRange(checkoutErrors);
                    if (resultPaths.Count == 0)
                    {
                        bIsItemRemovedFromDisk = true;
                        if (!existingTransaction)
                            transactionManager.RollbackMainWorkspaceTransaction(wkInfo);
                        return;
                    }
                }

                List<ItemError> rmFromWorkspaceErrors;
                RemoveItemsFromWorkspace(wkInfo, resultPaths, bDontThrowOnError, out rmFromWorkspaceErrors);
                privatePaths.AddRange(rmFromWorkspaceErrors);
                if (resultPaths.Count == 0)
                {
                    bIsItemRemovedFromDisk = true;
                    if (!existingTransaction)
                        transactionManager.RollbackMainWorkspaceTransaction(wkInfo);
                    return;
                }

                // Removing from the workspace without deleting on disk in a dynamic workspace
                // requests the items' content before commit.
                if (!ContainsOption(options, DeleteModifiers.DeleteOnDisk) && wkInfo.IsDynamic)
                    DownloadPrivateContentForDynamicWorkspaces(wkInfo, resultPaths);

                if (!existingTransaction)
                    transactionManager.CommitMainWorkspaceTransaction(wkInfo);
            }
            catch
            {
                if (!existingTransaction)
                    transactionManager.RollbackMainWorkspaceTransaction(wkInfo);
                throw;
            }

            // Without DeleteOnDisk the file stays on disk and the flag is still reported as true.
            if (!ContainsOption(options, DeleteModifiers.DeleteOnDisk))
            {
                bIsItemRemovedFromDisk = true;
                return;
            }

            // resultPaths is non-empty here, so GetWorkspaceNodes produced exactly one node for
            // the single input path.
            WorkspaceTreeNode item = wkNodes[0];
            bIsItemRemovedFromDisk = DeleteOnDisk(path, IsDirectory(path, item),
                item, wkInfo.IsDynamic, ContainsOption(options, DeleteModifiers.PreserveChanged));
        }

        /// <summary>
        /// Used for merge deletions. Errors always throw, trees are fetched fully recursively, and
        /// pathsToDelete is rewritten in place with the node names. The returned nodes line up
        /// index by index with pathsToDelete. Added items get no on-disk deletion.
        /// </summary>
        internal static List<WorkspaceTreeNode> DeleteControlledFromMerge(
            WorkspaceInfo wkInfo, List<string> pathsToDelete, bool bPreserveChanges)
        {
            List<WorkspaceTreeNode> resultWkNodes;
            ITransactionManager transactionManager = TransactionManager.Get();
            bool existingTransaction = transactionManager.ExistsMainWorkspaceTransaction(wkInfo);
            if (!existingTransaction)
                transactionManager.CreateMainWorkspaceTransaction(wkInfo, LockingOperationType.Delete);
            try
            {
                IWorkspaceTreeHandler wkTreeHandler = 
                    CmConnection.Get().GetWorkspaceTreeHandler();
                resultWkNodes = wkTreeHandler.GetWorkspaceTrees(wkInfo, pathsToDelete, WorkspaceTreeRecursion.All);

                // Relies on GetWorkspaceTrees returning one entry per requested path, in order,
                // with null for a path outside the workspace.
                for (int i = 0; i < pathsToDelete.Count; ++i)
                {
                    if (resultWkNodes[i] == null)
                        throw new CmException("ISNOT_WK", pathsToDelete[i]);

                    pathsToDelete[i] = resultWkNodes[i].Name;
                }
                
                List<ItemError> errors;
                // Both helpers run with dontThrowOnError false, so any failure throws and the
                // shared errors variable stays empty.
                CheckoutParents(wkInfo, pathsToDelete, false, out errors);
                RemoveItemsFromWorkspace(wkInfo, pathsToDelete, false, out errors);

                if (wkInfo.IsDynamic)
                {
                    // In a dynamic workspace only added items have their content requested. These
                    // same items are skipped by the disk loop below.
                    List<string> addedAsPrivatePaths = resultWkNodes
                        .Where(n => IsAdded(n))
                        .Select(n => n.Name).ToList();
                    DownloadPrivateContentForDynamicWorkspaces(wkInfo, addedAsPrivatePaths);
                }

                if (!existingTransaction)
                    transactionManager.CommitMainWorkspaceTransaction(wkInfo);
            }
            catch
            {
                if (!existingTransaction)
                    transactionManager.RollbackMainWorkspaceTransaction(wkInfo);
                throw;
            }

            for (int i = 0; i < pathsToDelete.Count; ++i)
            {
                WorkspaceTreeNode wkNode = resultWkNodes[i];

                // Added items are left on disk.
                if (IsAdded(wkNode))
                    continue;

                string path = pathsToDelete[i];

                DeleteOnDisk(path, IsDirectory(path, wkNode), wkNode, wkInfo.IsDynamic, bPreserveChanges);
            }

            return resultWkNodes;
        }

        /// <summary>
        /// Returns one entry per successfully processed path with a null error, followed by the
        /// collected failures. Example: paths a, b, c where b is private and DontThrowOnError is
        /// set gives a(null), c(null), b(ISNOT_WK).
        /// </summary>
        public static List<ItemError> DeleteFromWorkspace(WorkspaceInfo wkInfo,
            List<string> itemPaths, DeleteModifiers options, DeleteProgress progress)
        {
            List<string> paths;
            List<ItemError> resultErrors = new List<ItemError>();

            // Empty input returns before any transaction is created.
            if (itemPaths.Count == 0)
                return resultErrors;

            List<WorkspaceTreeNode> wkNodes;
            ITransactionManager transactionManager = TransactionManager.Get();
            bool existingTransaction = transactionManager.ExistsMainWorkspaceTransaction(wkInfo);
            if (!existingTransaction)
                transactionManager.CreateMainWorkspaceTransaction(wkInfo, LockingOperationType.Delete);

            try
            {
                List<ItemError> privatePaths;
                GetWorkspaceNodes(wkInfo, itemPaths, options, out wkNodes, out paths, out privatePaths);
                resultErrors.AddRange(privatePaths);
                if (paths.Count == 0)
                {
                    if (!existingTransaction)
                        transactionManager.RollbackMainWorkspaceTransaction(wkInfo);
                    return resultErrors;
                }

                if (!ContainsOption(options, DeleteModifiers.SkipCloakedCheck))
                {
                    List<ItemError> cloakedItems;
                    FilterCloaked(wkInfo, paths, options, out cloakedItems);
                    resultErrors.AddRange(cloakedItems);
                    // DeleteItemsOnDisk pairs paths and wkNodes by index, so the nodes must be
                    // filtered to match the paths FilterCloaked removed.
                    wkNodes = wkNodes.Where(n => paths.Contains(n.Name)).ToList();
                    if (paths.Count == 0)
                    {
                        if (!existingTransaction)
                            transactionManager.RollbackMainWorkspaceTransaction(wkInfo);
                        return resultErrors;
                    }
                }

                bool bDontThrowOnError = ContainsOption(options, DeleteModifiers.DontThrowOnError);

                if (ContainsOption(options, DeleteModifiers.CheckOutParent))
                {
                    List<ItemError> checkoutErrors;
                    CheckoutParents(wkInfo, paths, bDontThrowOnError, out checkoutErrors);
                    resultErrors.AddRange(checkoutErrors);
                    if (paths.Count == 0)
                    {
                        if (!existingTransaction)
                            transactionManager.RollbackMainWorkspaceTransaction(wkInfo);
                        return resultErrors;
                    }
                }

                List<ItemError> rmFromWorkspaceErrors;
                RemoveItemsFromWorkspace(wkInfo, paths, bDontThrowOnError, out rmFromWorkspaceErrors);
                resultErrors.AddRange(rmFromWorkspaceErrors);
                if (paths.Count == 0)
                {
                    if (!existingTransaction)
                        transactionManager.RollbackMainWorkspaceTransaction(wkInfo);
                    return resultErrors;
                }

                if (!ContainsOption(options, DeleteModifiers.DeleteOnDisk) && wkInfo.IsDynamic)
                {
                    DownloadPrivateContentForDynamicWorkspaces(wkInfo, paths);
                }

                if (!existingTransaction)
                    transactionManager.CommitMainWorkspaceTransaction(wkInfo);
            }
            catch
            {
                if (!existingTransaction)
                    transactionManager.RollbackMainWorkspaceTransaction(wkInfo);
                throw;
            }

            // Disk deletion runs after commit. Its failures remove entries from paths, so they
            // appear only as errors and not as successes.
            if (ContainsOption(options, DeleteModifiers.DeleteOnDisk))
            {
                List<ItemError> deleteOnDiskErrors;
                DeleteItemsOnDisk(paths, wkNodes, wkInfo.IsDynamic, options, progress, out deleteOnDiskErrors);
                resultErrors.AddRange(deleteOnDiskErrors);
            }
            
            // Rebuild the result so the successes for the remaining paths come first and the
            // accumulated errors follow.
            List<ItemError> errors = resultErrors;
            resultErrors = PathListToItemErrorList(paths, null);
            resultErrors.AddRange(errors);

            return resultErrors;
        }

        /// <summary>
        /// Returns true when the item is gone or was already absent. Returns false when
        /// PreserveChanged kept a changed file. Directories return whatever
        /// DeleteControlledDirectoryRecursively reports.
        /// </summary>
        internal static bool DeleteOnDisk(
            string path, bool bIsDirectory, WorkspaceTreeNode node,
            bool bIsVfs, bool bPreserveChangedFiles)
        {
            // The symlink check comes first so that the link itself is removed, whether it points
            // to a file or a directory.
            if (Platform.IsSymlink(path))
            {
                BaseServices.Symlink.Delete(path);
                return true;
            }

            if (!bIsDirectory)
            {
                if (!File.Exists(path))
                    return true;

                if (bPreserveChangedFiles && ChangedFileChecker.IsChanged(node.LocalInfo, path, bIsVfs, true))
                    return false;

                BaseServices.DeleteFile(path);
                return true;
            }

            return BaseServices.DeleteControlledDirectoryRecursively(
                node, bIsVfs, bPreserveChangedFiles);
        }

        /// <summary>
        /// One OpRemove call covers every path. On failure the same exception is recorded for every
        /// path and the list is cleared, which makes the callers stop.
        /// </summary>
        static void RemoveItemsFromWorkspace(
            WorkspaceInfo wkInfo, List<string> paths,
            bool dontThrowOnError, out List<ItemError> erroredPaths)
        {
            erroredPaths = new List<ItemError>();

            IOperationsHandler handler =
                CmConnection.Get().GetOperationsHandler();

            try
            {
                handler.OpRemove(wkInfo, paths.ToArray(),
                    OpRemoveOptions.SkipValidatePaths);
            }
            catch(Exception e)
            {
                if (!dontThrowOnError)
                    throw;
                
                erroredPaths.AddRange(PathListToItemErrorList(paths, e));
                paths.Clear();
            }
        }

        /// <summary>
        /// Walks backwards so that RemoveAt(i) never shifts entries not yet visited. Paths and
        /// wkNodes must share indices. The final Reverse restores input order for the errors.
        /// </summary>
        static void DeleteItemsOnDisk(
            List<string> paths, List<WorkspaceTreeNode> wkNodes,
            bool bIsVfs, DeleteModifiers options, DeleteProgress progress,
            out List<ItemError> erroredPaths)
        {
            bool bDontThrowOnError =
                ContainsOption(options, DeleteModifiers.DontThrowOnError);

            erroredPaths = new List<ItemError>();

            for (int i = paths.Count - 1; i >= 0; --i)
            {
                string path = paths[i];
                WorkspaceTreeNode wkNode = wkNodes[i];

                try
                {
                    // CurrentItem is set before each attempt. DeletedItems grows only when
                    // DeleteOnDisk returns without throwing.
                    if (progress != null)
                        progress.CurrentItem = path;

                    DeleteOnDisk(path, IsDirectory(path, wkNode), wkNode,
                        bIsVfs, ContainsOption(options, DeleteModifiers.PreserveChanged));

                    if (progress != null)
                        progress.DeletedItems++;
                }
                catch(Exception e)
                {
                    if (!bDontThrowOnError)
                        throw;
                    
                    paths.RemoveAt(i);
                    erroredPaths.Add(new ItemError(path, e));
                }
            }
            erroredPaths.Reverse();
        }

        /// <summary>
        /// The revision type decides when it is known. Nodes without revision info fall back to
        /// what exists on disk.
        /// </summary>
        static bool IsDirectory(string path, WorkspaceTreeNode wkNode)
        {
            if (wkNode.RevInfo != null)
                return wkNode.RevInfo.Type == EnumRevisionType.enDirectory;

            return System.IO.Directory.Exists(path);
        }

        /// <summary>
        /// Splits the input into nodes and their names versus ISNOT_WK errors. resultPaths holds
        /// the node names, not the input strings. With DeleteOnDisk direct children are fetched,
        /// which the recursive directory delete works from.
        /// </summary>
        static void GetWorkspaceNodes(
            WorkspaceInfo wkInfo, List<string> paths, DeleteModifiers options,
            out List<WorkspaceTreeNode> resultWkNodes, out List<string> resultPaths,
            out List<ItemError> privatePaths)
        {
            resultWkNodes = new List<WorkspaceTreeNode>();
            resultPaths = new List<string>();
            privatePaths = new List<ItemError>();

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            bool bDontThrowOnError = ContainsOption(options, DeleteModifiers.DontThrowOnError);

            WorkspaceTreeRecursion recursionMode = ContainsOption(options, DeleteModifiers.DeleteOnDisk)
                ? WorkspaceTreeRecursion.DirectChildrenOnly
                : WorkspaceTreeRecursion.None;
            List<WorkspaceTreeNode> wkNodes = wkTreeHandler.GetWorkspaceTrees(
                wkInfo, paths, recursionMode);

            for (int i = 0; i < paths.Count; ++i)
            {
                if (wkNodes[i] == null)
                {
                    CmException cmException = new CmException("ISNOT_WK", paths[i]);
                    if (!bDontThrowOnError)
                        throw cmException;

                    privatePaths.Add(new ItemError(paths[i], cmException));
                    continue;
                }

                resultWkNodes.Add(wkNodes[i]);
                resultPaths.Add(wkNodes[i].Name);
            }
        }

        /// <summary>
        /// The dictionary acts as a set, so each parent is checked out once. For example, a/x and
        /// a/y check out only a.
        /// </summary>
        static void CheckoutParents(WorkspaceInfo wkInfo, List<string> paths,
            bool dontThrowOnError, out List<ItemError> pathsWithErrors)
        {
            Dictionary<string, object> distinctPaths = new Dictionary<string, object>();
            foreach (string path in paths)
                distinctPaths[PathHelper.GetParentPath(path, Path.DirectorySeparatorChar)] = null;

            IOperationsHandler handler =
                CmConnection.Get().GetOperationsHandler();

            WkCheckoutResult checkoutResult = handler.OpCheckout(wkInfo, new List<string>(distinctPaths.Keys).ToArray(),
                OpCheckoutOptions.None);

            // Only a trigger failure is treated as an error. On failure every path gets that
            // exception and the list is cleared.
            if (!checkoutResult.HasTriggerFailed)
            {
                pathsWithErrors = new List<ItemError>(0);
                return;
            }

            if (!dontThrowOnError)
                throw checkoutResult.AfterTriggerException;
            
            pathsWithErrors = PathListToItemErrorList(paths, checkoutResult.AfterTriggerException);
            paths.Clear();
        }

        /// <summary>
        /// Walks backwards so RemoveAt keeps the remaining indices valid. Reverse returns the
        /// errors in input order.
        /// </summary>
        static void FilterCloaked(
            WorkspaceInfo wkInfo, List<string> pathsToCheck, DeleteModifiers options,
            out List<ItemError> cloakedItems)
        {
            cloakedItems = new List<ItemError>();

            WkCloakedFilesFilter cloakedFilter = WkCloakedFilesFilter.CreateForWorkspace(
                GlobalConfig.Instance, wkInfo, true);

            bool bDontThrowOnError = ContainsOption(options, DeleteModifiers.DontThrowOnError);

            for (int i = pathsToCheck.Count - 1; i >= 0; --i)
            {
                string path = pathsToCheck[i];
                if (!cloakedFilter.IsCloaked(path))
                    continue;

                CmClientException cmException = new CmClientException("CLOAKED_CANNOT_BE_DELETED", path);
                if (!bDontThrowOnError)
                    throw cmException;
                
                cloakedItems.Add(new ItemError(path, cmException));
                pathsToCheck.RemoveAt(i);
            }
            cloakedItems.Reverse();
        }

        /// <summary>
        /// True only if every bit of option is set. For example, a combined flag counts only when
        /// all of its bits are present.
        /// </summary>
        static bool ContainsOption(DeleteModifiers options, DeleteModifiers option)
        {
            return (options & option) == option;
        }

        /// <summary>
        /// A node counts as added when it has revision info with a negative item id.
        /// </summary>
        static bool IsAdded(WorkspaceTreeNode node)
        {
            return node.RevInfo != null && node.RevInfo.ItemId < 0;
        }

        /// <summary>
        /// Every path is requested. The request is written to the workspace config file,
        /// and the method polls every 500 ms until the file has been emptied, which is taken as
        /// completion. There is no timeout.
        /// </summary>
        static void DownloadPrivateContentForDynamicWorkspaces(
            WorkspaceInfo wkInfo, List<string> pathsToDelete)
        {
            // Nothing to request, so no request is written and no polling happens.
            if (pathsToDelete.Count == 0)
                return;

            string filePath = WorkspaceConfigFile.GetWkConfigFile(
                wkInfo, "vfs_download_files");

            List<string> filesToDownload = pathsToDelete.Select(
                p => WorkspacePath.ClientToCM(p, wkInfo.ClientPath)).ToList();
            // FileMode.Open requires the request file to already exist and throws otherwise.
            using (FileStream requestFile = new FileStream(
                filePath, FileMode.Open, FileAccess.ReadWrite))
            {
                SerializeDownloadFilesRequest.Serialize(requestFile,
                    filesToDownload);
            }

            while (true)
            {
                FileInfo fileInfo = new FileInfo(filePath);
                if (fileInfo.Length == 0)
                    break;
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// A null error marks the path as a success in DeleteFromWorkspace's result.
        /// </summary>
        static List<ItemError> PathListToItemErrorList(List<string> paths, Exception error)
        {
            List<ItemError> result = new List<ItemError>(paths.Count);

            foreach (string path in paths)
                result.Add(new ItemError(path, error));

            return result;
        }
    }
}
