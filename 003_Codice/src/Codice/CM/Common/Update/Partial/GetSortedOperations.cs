/*
 * Computes the order in which a partial update should apply added, deleted and moved differences,
 * handing the sorting itself to the dependencies checker. When the checker reports that some
 * differences cannot be applied, each one becomes a localized error message keyed by a workspace
 * path and is appended to the caller's list. The sorted operations the checker produced are
 * returned either way. Paths come from the merge path resolver first, fall back to the mount
 * point's full repository path, and are then turned into client paths under the workspace.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Update.Partial
{
    public static class GetSortedOperations
    {
        public static List<Difference> Get(
            string workspacePath,
            MountPointWithPath mount,
            List<DiffChanged> added,
            List<DiffChanged> deleted,
            List<DiffMoved> moved,
            MergePathResolver pathResolver,
            DependenciesChecker dependenciesChecker,
            List<ErrorMessage> errorMessages)
        {
            // The sorted list is returned whether or not the checker succeeds; a false result only
            // adds error reports on top of it.
            if (!dependenciesChecker.TryGetSortedOperations(
                    added, deleted, moved, out List<Difference> ops,
                    out List<Difference> nonApplicableOps,
                    out Dictionary<Difference, string> badDestinationPaths))
            {
                ReportNotApplicableOperations(
                    workspacePath, mount, nonApplicableOps,
                    pathResolver, errorMessages);
            }

            return ops;
        }

        static void ReportNotApplicableOperations(
            string workspacePath,
            MountPointWithPath mount,
            List<Difference> nonApplicableOps,
            MergePathResolver pathResolver,
            List<ErrorMessage> errorMessages)
        {
            foreach (Difference op in nonApplicableOps)
            {
                // The resolver's path wins; a null or empty result falls back to the difference's
                // own path, made absolute through the mount point.
                string dstCmPath = pathResolver.GetDifferencePath(op);

                if (string.IsNullOrEmpty(dstCmPath))
                    dstCmPath = mount.GetFullCmPath(op.Path);

                string dstPath = GetClientFullPath.Get(workspacePath, dstCmPath);

                switch (op.Status)
                {
                    case Difference.DiffNodeStatus.Added:
                        errorMessages.Add(new ErrorMessage(
                            dstPath, CommonLocalization.GetString(
                                CommonLocalization.Name.AddNotApplicable, dstPath)));
                        break;
                    case Difference.DiffNodeStatus.Deleted:
                        errorMessages.Add(new ErrorMessage(
                            dstPath, CommonLocalization.GetString(
                                CommonLocalization.Name.DeleteNotApplicable, dstPath)));
                        break;
                    case Difference.DiffNodeStatus.Moved:
                        // Moves are reported against their resolved source path, but the message
                        // text names the destination, so both paths have to be resolved.
                        DiffMoved movedOp = (DiffMoved)op;

                        string srcCmPath = pathResolver.GetMovedSrcPath(movedOp);

                        if (string.IsNullOrEmpty(srcCmPath))
                            srcCmPath = mount.GetFullCmPath(movedOp.SrcPath);

                        string srcPath = GetClientFullPath.Get(workspacePath, srcCmPath);

                        errorMessages.Add(new ErrorMessage(srcPath, string.Format(
                            CommonLocalization.GetString(CommonLocalization.Name.MoveNotApplicable), dstPath)));
                        break;
                }
            }
        }
    }
}
