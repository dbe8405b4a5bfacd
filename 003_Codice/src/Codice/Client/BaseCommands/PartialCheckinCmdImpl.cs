/*
 * Checks in or shelves selected paths of a partial workspace, and applies local changes to given
 * paths. PartialCheckin and PartialShelve both go through DoPartialCheckin. Each call creates a
 * fresh CheckinOperation and keeps it in a field, so UpdateCurrentUploadBlock acts on the latest
 * operation. Every operation reports into the same CheckinProgress instance exposed by Progress.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.GameUI.Checkin;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class PartialCheckinCmdImpl : CmdImpl
    {
        public PartialCheckinCmdImpl(
            ICmdNotifier notifier, WorkspaceInfo wkInfo) : base(notifier)
        {
            ApplicableWorkspaceCommandsChecker.CheckCommand(
                wkInfo, WorkspaceCommandType.Partial);

            mWkInfo = wkInfo;
        }

        public CheckinTree PartialCheckin(
            List<string> paths, string comment,
            bool bKeepLock, bool bIgnoreFailed,
            out List<ItemError> ignoredErrors)
        {
            // A plain checkin passes no extra local paths to include and is not a shelve; keeping
            // locks is left to the caller.
            return DoPartialCheckin(paths, comment,
                null, bKeepLock, bIgnoreFailed, false, out ignoredErrors);
        }

        public CheckinTree PartialShelve(
            List<string> paths, string comment,
            List<string> localPathsToInclude, bool bIgnoreFailed,
            out List<ItemError> ignoredErrors)
        {
            // Shelving always passes true for keep-lock and true for the shelve flag, plus the
            // caller's extra local paths.
            return DoPartialCheckin(paths, comment,
                localPathsToInclude, true, bIgnoreFailed, true, out ignoredErrors);
        }

        public void UpdateCurrentUploadBlock()
        {
            // Before the first checkin or shelve, the field is null and this call does nothing.
            if (mCheckinOperation != null)
                mCheckinOperation.UpdateCurrentUploadBlock();
        }

        public bool ApplyChanged(
            ApplyLocalChangesOptions options,
            List<string> paths,
            out List<ItemError> ignoredErrors)
        {
            // A null or empty path list, or an empty set of change types, returns success with an
            // empty error list without calling ApplyChanges.
            if (paths == null || paths.Count == 0 ||
                ChangeTypesOperator.IsEmpty(options.TypesToApply))
            {
                ignoredErrors = new List<ItemError>(0);
                return true;
            }

            List<string> changedPaths;
            bool bResult = ApplyChanges.Apply(
                mWkInfo, paths, options, mCmdNotifier,
                out changedPaths, out ignoredErrors);

            // A null error list from ApplyChanges is replaced with an empty one, so callers can
            // always iterate it.
            if (ignoredErrors == null)
                ignoredErrors = new List<ItemError>(0);

            return bResult;
        }

        private CheckinTree DoPartialCheckin(
            List<string> paths, string comment, List<string> localPathsToInclude,
            bool bKeepLock, bool bIgnoreFailed, bool bShelve, out List<ItemError> ignoredErrors)
        {
            // Each call replaces the previous operation; all of them share mProgress, so the
            // Progress property keeps reporting through one object.
            mCheckinOperation = new CheckinOperation(
                mWkInfo, mProgress, bKeepLock, bShelve);

            string error;
            CheckinTree newTree = mCheckinOperation.Checkin(
                paths.ToArray(), comment, localPathsToInclude, true,
                bIgnoreFailed, out error, out ignoredErrors);

            // The error is only reported through the notifier; the tree is still returned, so
            // callers cannot learn of the failure from the return value.
            if (!string.IsNullOrEmpty(error))
            {
                NotifyRawError(error, new object[] { "ERROR", error });
            }

            return newTree;
        }

        CheckinProgress mProgress = new CheckinProgress();
        WorkspaceInfo mWkInfo;
        CheckinOperation mCheckinOperation;

        public CheckinProgress Progress { get { return mProgress; } }
    }
}
