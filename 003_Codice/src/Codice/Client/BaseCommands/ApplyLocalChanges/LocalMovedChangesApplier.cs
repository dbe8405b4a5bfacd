/*
 * Applies one local move in a workspace. ApplyMoved resolves the source and destination through
 * the MergePathResolver, turns both into workspace paths and calls OpMove. It adds the option that
 * skips the xlink check when the constructor was told the changes are temporary ones to undo.
 */
using System;

using Codice.LogWrapper;
using Codice.CM.Common.Merge;
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;
using System.IO;

namespace Codice.Client.BaseCommands.ApplyLocalChanges
{
    /// <summary>
    /// Applier class for local moved changes.
    /// </summary>
    internal class LocalMovedChangesApplier
    {
        internal LocalMovedChangesApplier(bool bAreTmpChangesToUndo)
        {
            mOpHandler = CmConnection.Get().GetOperationsHandler();

            if (bAreTmpChangesToUndo)
                mMoveOptions |= OpMoveOptions.SkipUnderModifiableXlinkCheck;
        }

        internal void ApplyMoved(
            WorkspaceInfo wkInfo,
            DiffMoved moved,
            MergePathResolver pathResolver)
        {
            try
            {
                string movedSrcPath = WorkspacePath.GetWorkspacePathFromCmPath(wkInfo.ClientPath, pathResolver.GetMovedSrcPath(moved), Path.DirectorySeparatorChar);
                string movedDstPath = WorkspacePath.GetWorkspacePathFromCmPath(wkInfo.ClientPath, pathResolver.GetMovedDstPath(moved), Path.DirectorySeparatorChar);

                mOpHandler.OpMove(wkInfo, movedSrcPath, movedDstPath, mMoveOptions);
            }
            catch (Exception ex)
            {
                // The log shows the difference's own SrcPath and DstPath rather than the resolved
                // paths. The bare throw then rethrows the original exception with its stack trace.
                mLog.ErrorFormat("Locall move '{0}' to '{1}' cannot be applied. Error:{2}",
                    moved.SrcPath, moved.DstPath, ex.Message);
                throw;
            }
        }

        private readonly static ILog mLog = LogManager.GetLogger("ApplyLocal");

        private readonly IOperationsHandler mOpHandler;

        private readonly OpMoveOptions mMoveOptions = OpMoveOptions.None;
    }
}
