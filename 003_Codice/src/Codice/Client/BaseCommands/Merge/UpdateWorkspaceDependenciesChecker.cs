/*
 * Applies merge differences (adds, deletes and moves) to a workspace tree through an
 * IWorkspaceTreeOperationsChecker. InitializeApplication gets that checker from the tree handler
 * and builds a path resolver over it. Each TryApply method resolves the difference's paths with
 * that resolver. When every path is found it forwards the operation to the checker; otherwise it
 * logs and returns false with a user-facing message. FinalizeApplication closes the checker and
 * clears both fields, so the TryApply methods only work between those two calls.
 */
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;

using Path = System.IO.Path;

namespace Codice.Client.BaseCommands.Merge
{
    public class UpdateWorkspaceDependenciesChecker : DependenciesChecker
    {
        public UpdateWorkspaceDependenciesChecker(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergePathResolver pathResolver,
            IWorkspaceTreeHandler treeHandler)
        {
            mWkInfo = wkInfo;
            mMount = mount;
            mOriginalPathResolver = pathResolver;
            mTreeHandler = treeHandler;
        }

        /// <summary>
        /// Reports whether the move's source lies inside the deleted item's path. Both paths come
        /// from the resolver given to the constructor. Each falls back to the difference's own path
        /// when that resolver returns null.
        /// </summary>
        public override bool IsSourceUnderDeleted(
            DiffMoved move,
            Difference deleted)
        {
            string deleteOPPath = mOriginalPathResolver.GetDifferencePath(deleted);

            if (deleteOPPath == null)
                deleteOPPath = deleted.Path;

            string moveSrcOPPath = mOriginalPathResolver.GetMovedSrcPath(move);

            if (moveSrcOPPath == null)
                moveSrcOPPath = move.SrcPath;

            return MergePathOperations.IsInsidePath(moveSrcOPPath, deleteOPPath);
        }

        protected override void InitializeApplication()
        {
            mOpChecker = mTreeHandler.GetWorkspaceTreeOperationsChecker(
                mWkInfo, mMount);

            // Apply the moves with the op handler:
            mPathResolver = MergePathResolverBuilder.BuildPathResolver(
                mMount, mOpChecker);
        }

        protected override void FinalizeApplication()
        {
            // The null check covers a finalize with no prior initialize, or a repeated one. Both
            // fields are cleared so neither is used again after Close.
            if (mOpChecker != null)
                mOpChecker.Close();

            mOpChecker = null;
            mPathResolver = null;
        }

        protected override bool TryApplyAdd(Difference op, out string error)
        {
            // A null path means the resolver cannot place the item; the log and error text
            // attribute this to a missing parent, and nothing is applied.
            string differencePath = mPathResolver.GetDifferencePath(op);

            if (differencePath == null)
            {
                LogApplyOperationError(
                    "The add operation for the item {0} cannot be applied." +
                    "Because the parent is missing",
                    op.Path, null);

                error = "Item cannot be added because its parent cannot be found.";
                return false;
            }

            // Revision info, xlink and file-system protection are passed along so the checker
            // records the whole added item, not just its path.
            mOpChecker.Add(differencePath, op.RevInfo,
                GetDifferenceXlink(op), op.ItemFSProtection);

            error = string.Empty;
            return true;
        }

        protected override bool TryApplyDelete(Difference op, out string error)
        {
            string differencePath = mPathResolver.GetDifferencePath(op);

            if (differencePath == null)
            {
                LogApplyOperationError(
                    "The delete operation for the item {0} " +
                    "cannot be applied." +
                    "Because the item is missing in the tree",
                    op.Path, null);

                error = "Item cannot be deleted because it cannot be found.";
                return false;
            }

            // On success the error is set to an empty string, never left null, matching the other
            // TryApply methods.
            mOpChecker.Delete(differencePath);

            error = string.Empty;
            return true;
        }

        protected override bool TryApplyMove(DiffMoved op, out string error)
        {
            string srcPath = mPathResolver.GetMovedSrcPath(op);

            if (srcPath == null)
            {
                LogApplyMoveOperationError(
                    "The move operation  {0} -> {1} cannot be applied. " +
                    "Because the item is missing", op.SrcPath, op.DstPath,
                    null);

                error = "Item cannot be moved because it cannot be found.";
                return false;
            }

            // Both ends are resolved before anything is applied, so a move that fails at either
            // check leaves the checker unchanged.
            string dstPath = mPathResolver.GetMovedDstPath(op);

            if (dstPath == null)
            {
                LogApplyMoveOperationError(
                    "The move operation  {0} -> {1} cannot be applied. " +
                    "Because the dst parent is missing", srcPath, op.DstPath,
                    null);

                error = "Item cannot be moved because its destination cannot be found.";
                return false;
            }

            // Rejects moving an item into its own subtree, for example source /src with
            // destination /src/sub.
            if (PathHelper.IsParentOf(srcPath, dstPath))
            {
                LogApplyMoveOperationError(
                    "The move operation  {0} -> {1} cannot be applied. " +
                    "Because destination is contained on source", srcPath, dstPath,
                    null);

                error = "Item cannot be moved because the destination folder is a subfolder of the source folder.";
                return false;
            }

            mOpChecker.Move(srcPath, dstPath);

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Turns a repository path into a workspace path for log messages. The mount first makes it
        /// a full cm path, which is then mapped under the workspace's client path using the
        /// platform's directory separator. Null or empty input is returned as is.
        /// </summary>
        protected override string GetLogPath(string cmPath)
        {
            if (string.IsNullOrEmpty(cmPath))
                return cmPath;

            cmPath = mMount.GetFullCmPath(cmPath);

            return WorkspacePath.GetWorkspacePathFromCmPath(
                mWkInfo.ClientPath, cmPath, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// These four fields are set once by the constructor and never reassigned.
        /// </summary>
        WorkspaceInfo mWkInfo;
        MountPointWithPath mMount;
        /// <summary>
        /// Resolver supplied by the caller and used only by IsSourceUnderDeleted, unlike
        /// mPathResolver, which is built over mOpChecker.
        /// </summary>
        MergePathResolver mOriginalPathResolver;

        IWorkspaceTreeHandler mTreeHandler;
        /// <summary>
        /// Non-null only between InitializeApplication and FinalizeApplication; the TryApply
        /// methods dereference it without checking.
        /// </summary>
        IWorkspaceTreeOperationsChecker mOpChecker;

        MergePathResolver mPathResolver;
    }
}
