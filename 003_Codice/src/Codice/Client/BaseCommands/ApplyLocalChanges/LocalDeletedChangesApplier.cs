/*
 * Removes locally deleted items from a workspace. ApplyDeleted maps each deleted difference to a
 * workspace path through the MergePathResolver and passes them all to a single OpRemove call,
 * logging the time spent on each step. For temporary changes being undone, the constructor adds
 * the option that skips the modifiable xlink check.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;
using Codice.CM.Common.Merge;
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.ApplyLocalChanges
{
    /// <summary>
    /// Applier class for local deleted changes.
    /// </summary>
    public class LocalDeletedChangesApplier
    {
        internal LocalDeletedChangesApplier(bool bAreTmpChangesToUndo)
        {
            mOpHandler = CmConnection.Get().GetOperationsHandler();

            if (bAreTmpChangesToUndo)
                mRemoveOptions |= OpRemoveOptions.SkipUnderModifiableXlinkCheck;
        }

        internal void ApplyDeleted(
            WorkspaceInfo wkInfo,
            List<Difference> deletedDiffs,
            MergePathResolver pathResolver)
        {
            // An empty list returns before any work or logging, so OpRemove is never called
            // without paths.
            if (deletedDiffs.Count == 0)
                return;

            string[] pathsToRemove = new string[deletedDiffs.Count];

            int timer = Environment.TickCount;

            for (int i = 0; i < deletedDiffs.Count; i++)
            {
                pathsToRemove[i] = WorkspacePath.GetWorkspacePathFromCmPath(
                    wkInfo.ClientPath, pathResolver.GetDifferencePath(deletedDiffs[i]), Path.DirectorySeparatorChar);
            }

            mLog.InfoFormat("Apply delete (paths) in {0} ms", Environment.TickCount - timer);

            timer = Environment.TickCount;

            mOpHandler.OpRemove(wkInfo, pathsToRemove, mRemoveOptions);

            mLog.InfoFormat("Apply delete (wk) in {0} ms", Environment.TickCount - timer);
        }

        static readonly ILog mLog = LogManager.GetLogger("LocalChangesApplier");

        private readonly IOperationsHandler mOpHandler;

        private readonly OpRemoveOptions mRemoveOptions = OpRemoveOptions.None;
    }
}
