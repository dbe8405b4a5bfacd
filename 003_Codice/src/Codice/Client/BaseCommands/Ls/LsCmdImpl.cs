/*
 * Lists a repository path's tree content at a changeset, through a selector string or through a
 * workspace's selector, or lists the local workspace tree itself. The three selector-based methods
 * end the same way: they fetch a TreeContent and pass it to CheckLsTree, which throws a not-found
 * error unless the instance was built with throwing turned off. Workspace paths are first
 * converted to their symlink form. The workspace-selector variant also tries to resolve the
 * symlink's final target and hands that path back to the caller.
 */
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;

using Codice.Client.Commands.WkTree;

namespace Codice.Client.BaseCommands.Ls
{
    public class LsCmdImpl : CmdImpl
    {
        #region LsCmdImpl

        /// <summary>
        /// Defaults to throwing when a listed path is not found.
        /// </summary>
        public LsCmdImpl(ICmdNotifier notifier) : this(notifier, true)
        {
        }

        public LsCmdImpl(ICmdNotifier notifier, bool bThrowOnNotFoundError) : base(notifier)
        {
            // The workspace tree handler is taken once here and is used only by LsFromWorkspace.
            // The other methods ask the connection for a selector handler on each call.
            mTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            mbThrowOnNotFoundError = bThrowOnNotFoundError;
        }

        #endregion

        #region LsFromChangeset
        /// <summary>
        /// Ls from a changeset
        /// </summary>
        public TreeContent LsFromChangeset(
            RepositoryInfo repInfo,
            long changesetId,
            string cmPath,
            bool bRecursive)
        {
            TreeContent treeContent =
                CM.WorkspaceServer.SelectorSolver.GetSelectorContent(
                repInfo, 
                changesetId, 
                cmPath,
                bRecursive);

            CheckLsTree(treeContent, cmPath);

            return treeContent;
        }
        #endregion

        #region LsFromSelector

        /// <summary>
        /// Ls from a selector
        /// </summary>
        public TreeContent LsFromSelector(
            string selector,
            string cmPath,
            bool bRecursive)
        {
            ISelectorHandler selectorHandler = CmConnection.Get().GetSelectorHandler();
            SelectorFlags flags = SelectorFlags.None;
            if (bRecursive)
                flags |= SelectorFlags.Recursive;

            TreeContent treeContent = selectorHandler.GetSelectorContent(selector, cmPath, flags);
            CheckLsTree(treeContent, cmPath);
            return treeContent;
        }
        #endregion

        #region LsFromWorkspaceSelector
        /// <summary>
        /// Ls from a workspace selector
        /// </summary>
        public TreeContent LsFromWorkspaceSelector(
            WorkspaceInfo wkInfo,
            string path,
            bool bRecursive,
            out string workspacePath)
        {
            // workspacePath is both the out value and the path named in any not-found error, so
            // the caller sees the resolved path that was actually listed.
            workspacePath = Platform.GetSymLinkPath(path);
            Platform.TryResolveSymlinkFinalPath(ref workspacePath);

            TreeContent treeContent = GetWorkspaceSelectorContent(
                wkInfo, workspacePath, bRecursive);

            CheckLsTree(treeContent, workspacePath);

            return treeContent;
        }
        #endregion

        #region LsFromWorkspace
        /// <summary>
        /// Ls from a workspace
        /// </summary>
        public WorkspaceTreeNode LsFromWorkspace(
            WorkspaceInfo wkInfo,
            ref string path,
            bool bRecursive)
        {
            // Only the symlink form is applied here, without resolving the final target, and the
            // ref parameter lets the caller see it. This method does not go through CheckLsTree. A
            // single path is requested, so the first element of the result is its tree.
            path = Platform.GetSymLinkPath(path);
            // Without recursion the listed directory still comes with its own children.
            return mTreeHandler.GetWorkspaceTrees(
                wkInfo, new System.Collections.Generic.List<string> { path },
                bRecursive ? WorkspaceTreeRecursion.All : WorkspaceTreeRecursion.OnlyChildren)[0];
        }
        #endregion

        #region Private

        TreeContent GetWorkspaceSelectorContent(
            WorkspaceInfo wkInfo, string workspacePath, bool bRecursive)
        {
            ISelectorHandler selectorHandler =
                CmConnection.Get().GetWorkspaceSelectorHandler();

            // The selector handler takes repository paths, so the local path is rewritten relative
            // to the workspace's client root.
            string cmPath = WorkspacePath.ClientToCM(workspacePath, wkInfo.ClientPath);

            SelectorFlags flags = bRecursive ? SelectorFlags.Recursive : SelectorFlags.None;

            return selectorHandler.GetWorkspaceSelectorContent(
                wkInfo, cmPath, flags);
        }

        /// <summary>
        /// With throwing disabled, a null TreeContent or a null Tree goes back unchanged to the
        /// caller, which must check for it.
        /// </summary>
        void CheckLsTree(TreeContent treeContent, string path)
        {
            if (!mbThrowOnNotFoundError)
                return;

            if (treeContent == null || treeContent.Tree == null)
                throw new CmClientException("LS_ITEM_NOT_FOUND", path);
        }
        #endregion

        #region Private members

        IWorkspaceTreeHandler mTreeHandler;

        #endregion

        /// <summary>
        /// Both constructors assign this field, so the initializer never decides the behaviour.
        /// </summary>
        bool mbThrowOnNotFoundError = true;
    }
}
