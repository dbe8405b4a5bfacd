/*
 * Checks out the items of a list of changed differences in a workspace. ApplyChanged turns each
 * difference into a workspace path through the MergePathResolver and runs the client checkout
 * triggers before and after, unless the undo mode turned them off. It then checks out through
 * CheckoutCmdImpl with the options the constructor picked. The resulting nodes fill the caller's
 * dictionaries, which are used as sets with null values: file item ids go into checkedoutFiles,
 * and when errors were skipped, changed item ids with no resulting node go into failedCoItemIds.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.BaseCommands.Triggers;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.ApplyLocalChanges
{
    /// <summary>
    /// Applier class for local changed changes.
    /// </summary>
    internal class LocalChangedChangesApplier
    {
        /// <summary>
        /// Modes are tested by exact equality, so only one branch applies. TmChangesToUndo adds the
        /// lock and xlink skips and disables triggers; each ignore mode adds one option; any other
        /// mode keeps None.
        /// </summary>
        internal LocalChangedChangesApplier(LocalChangesApplierMode mode)
        {
            mOpHandler = CmConnection.Get().GetOperationsHandler();

            if (mode == LocalChangesApplierMode.TmChangesToUndo)
            {
                // Undos the changes of DiffTree::GetChanged() that were in Modified under xlink changes. Lets skip the lock check.
                mCoOptions |= OpCheckoutOptions.SkipLock | OpCheckoutOptions.SkipUnderModifiableXlinkCheck;
                bSkipTriggersExecution = true;
            }

            if (mode == LocalChangesApplierMode.IgnoreFailedCOs)
                mCoOptions |= OpCheckoutOptions.IgnoreFailed;
            if (mode == LocalChangesApplierMode.IgnoreFailedLocks)
                mCoOptions |= OpCheckoutOptions.IgnoreFailedLocks;
        }

        /// <summary>
        /// An empty list returns at once, with no triggers and no logging. The caller's list and
        /// dictionaries are filled in place and never cleared here, so repeated calls accumulate.
        /// </summary>
        internal void ApplyChanged(
            WorkspaceInfo wkInfo,
            List<Difference> changed,
            List<ItemError> ignoredErrors,
            Dictionary<long, object> failedCoItemIds,
            Dictionary<long, object> checkedoutFiles,
            MergePathResolver pathResolver)
        {
            if (changed.Count == 0)
                return;

            int timer = Environment.TickCount;

            string[] pathsToCheckout =
                GetPathsToCheckout(wkInfo.ClientPath, changed, pathResolver);

            mLog.InfoFormat("Apply changed (paths) in {0} ms", Environment.TickCount - timer);

            if (!bSkipTriggersExecution)
            {
                TriggerManager.RunCheckOutTriggers(
                    wkInfo, EnumTriggerType.clientcheckout,
                    EnumTriggerEventType.before, string.Empty, pathsToCheckout);
            }

            // Restarting the timer keeps path building and the before-trigger out of the second
            // logged duration.
            timer = Environment.TickCount;

            WkCheckoutResult result = CheckoutCmdImpl.RunCheckout(
                wkInfo, pathsToCheckout, mCoOptions, mOpHandler);
            mLog.InfoFormat("Apply changed (wk) in {0} ms", Environment.TickCount - timer);

            // In undo mode the after-trigger is skipped too. Otherwise it
            // always runs, even with no nodes.
            if (!bSkipTriggersExecution)
            {
                // This trigger gets the names of the nodes actually returned, which can differ
                // from the requested paths given to the before-trigger.
                TriggerManager.RunCheckOutTriggers(
                    wkInfo, EnumTriggerType.clientcheckout,
                    EnumTriggerEventType.after, string.Empty, GetCheckedOutPaths(result.WkNodes));
            }

            // Checked-out files are recorded before the error check, so they are kept even when
            // some items failed.
            AddCheckedoutFiles(result.WkNodes, checkedoutFiles);

            if (result.SkippedErrors.Count == 0)
                return;

            ignoredErrors.AddRange(result.SkippedErrors);

            // Failure is inferred by absence: a changed item with no node in the result counts as
            // failed.
            FillFailedCheckOutItemIds(result.WkNodes, changed, failedCoItemIds);
        }

        static string[] GetPathsToCheckout(
            string wkPath,
            List<Difference> changed,
            MergePathResolver pathResolver)
        {
            string[] pathsToCheckout = new string[changed.Count];

            for (int i = 0; i < changed.Count; i++)
            {
                pathsToCheckout[i] = WorkspacePath.GetWorkspacePathFromCmPath(
                    wkPath, pathResolver.GetDifferencePath(changed[i]), Path.DirectorySeparatorChar);
            }

            return pathsToCheckout;
        }

        static void FillFailedCheckOutItemIds(
            IList<WorkspaceTreeNode> coWkNodes,
            List<Difference> changed,
            Dictionary<long, object> failedCoItemIds)
        {
            // The returned nodes' item ids form a lookup set. Example: changed ids 1, 2 and 3 with
            // nodes for 1 and 3 add only 2 to failedCoItemIds.
            Dictionary<long, object> nodeItemIds =
                new Dictionary<long, object>(coWkNodes.Count);

            foreach (WorkspaceTreeNode wkNode in coWkNodes)
                nodeItemIds[wkNode.RevInfo.ItemId] = null;

            for (int i = 0; i < changed.Count; i++)
            {
                if (nodeItemIds.ContainsKey(changed[i].RevInfo.ItemId))
                    continue;

                failedCoItemIds[changed[i].RevInfo.ItemId] = null;
            }
        }

        static void AddCheckedoutFiles(
            IList<WorkspaceTreeNode> coWkNodes,
            Dictionary<long, object> skippedLocks)
        {
            foreach (WorkspaceTreeNode wkNode in coWkNodes)
            {
                // Directories are skipped, so only file item ids reach the dictionary; a repeated
                // id just overwrites its key.
                if (wkNode.RevInfo.Type == EnumRevisionType.enDirectory)
                    continue;

                skippedLocks[wkNode.RevInfo.ItemId] = null;
            }
        }

        static List<string> GetCheckedOutPaths(IList<WorkspaceTreeNode> coWkNodes) {
            List<string> paths = new List<string>(coWkNodes.Count);
            foreach (WorkspaceTreeNode wkNode in coWkNodes)
                paths.Add(wkNode.Name);
            return paths;
        }

        static readonly ILog mLog = LogManager.GetLogger("LocalChangesApplier");

        private readonly IOperationsHandler mOpHandler;

        private readonly OpCheckoutOptions mCoOptions = OpCheckoutOptions.None;

        private readonly bool bSkipTriggersExecution = false;
    }
}
