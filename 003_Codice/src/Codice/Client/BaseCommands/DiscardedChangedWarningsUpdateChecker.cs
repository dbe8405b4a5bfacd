/*
 * Decides whether any discarded-changed warning from a merge lands on a workspace item whose
 * changed node is marked replaced or copied. It builds a merge path resolver for the mount and
 * maps each warning to a workspace path through OperationsApplierPath. It then looks that path up
 * in the workspace tree handler and returns true at the first replaced or copied node.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Merge;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands
{
    internal static class DiscardedChangedWarningsUpdateChecker
    {
        internal static bool ContainsStopperWarning(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            List<DiffChanged> discardedChangedsWarnings,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            if (discardedChangedsWarnings.Count == 0)
                return false;

            if (mount == null)
                return false;

            MergePathResolver pathResolver = MergePathResolverBuilder.BuildPathResolver(
                wkInfo, mount, wkTreeHandler);

            OperationsApplierPath pathSolver = new OperationsApplierPath(
                wkInfo, pathResolver);

            // Warnings with no workspace path or no changed node are skipped. An empty list, a
            // null mount or no matching node therefore all give false.
            foreach (DiffChanged warning in discardedChangedsWarnings)
            {
                string wkPath = pathSolver.GetDiffWkPath(warning);

                if (string.IsNullOrEmpty(wkPath))
                    continue;

                TreeChangedNode changedNode = wkTreeHandler.GetChangedNodeForPath(
                    wkInfo, wkPath);

                if (changedNode == null)
                    continue;

                if (changedNode.Replaced)
                    return true;

                if (changedNode.Copied)
                    return true;
            }

            return false;
        }
    }
}
