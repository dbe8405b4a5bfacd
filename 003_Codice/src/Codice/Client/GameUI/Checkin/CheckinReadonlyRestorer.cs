/*
 * Sets the read-only attribute again on the files confirmed by a checkin. It does nothing when
 * there is no setter or when the whole workspace is writable. A failure on one file is logged and
 * the loop moves on to the next file. Any other failure is logged and ends the pass; nothing is
 * thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.LogWrapper;

namespace Codice.Client.GameUI.Checkin
{
    internal static class CheckinReadonlyRestorer
    {
        internal static void RestoreReadOnly(
            WorkspaceInfo wkInfo,
            CheckinChangesFinder<TreeChangedNode> localChgFinder,
            ConfirmedMounts confirmedMounts,
            ReadOnlySetter readonlySetter)
        {
            if (readonlySetter == null)
                return;

            try
            {
                if (readonlySetter.IsAllWorkspaceWritable())
                    return;

                // Paths are built from the workspace client path with the platform directory
                // separator, using confirmedMounts.
                List<string> confirmedFiles = localChgFinder.GetConfirmedFilePaths(
                    wkInfo.ClientPath, Path.DirectorySeparatorChar, confirmedMounts);

                foreach (string file in confirmedFiles)
                    TrySetReadonlyAttribute(file, readonlySetter);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error setting the read only protection. Error: {0}", ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Catching here keeps one failing file from stopping the attribute update for the
        /// remaining files.
        /// </summary>
        static void TrySetReadonlyAttribute(string file, ReadOnlySetter readonlySetter)
        {
            try
            {
                readonlySetter.SetReadOnlyAttributes(file);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error setting the read only protection to '{0}'. Error: {1}",
                    file, ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Checkin");
    }
}
