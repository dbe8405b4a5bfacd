/*
 * Decides what a switch, partial switch or update should do about a workspace's pending changes,
 * by combining the user's chosen UserAction with a scan of the workspace into one Action value.
 * Each public Calculate method returns Continue when nothing is pending, and otherwise turns Fail
 * and Warn into the matching actions. For a switch, controlled changes are first checked against
 * the target selector by comparing repository, server, branch and changeset. The shelve offer only
 * needs the target to stay in the same repository and not name a label or shelve. Change detection
 * runs a workspace status scan whose options depend on the update flags and the chosen action.
 */
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Selectors;
using Codice.CM.WorkspaceServer;

using Codice.Client.Common;
using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands
{
    public static class PendingChangesBeforeSwitchAction
    {
        /// <summary>
        /// The second group are aliases that share their values with the first group, so an alias
        /// always compares equal to its counterpart.
        /// </summary>
        public enum Action
        {
            Continue,
            FailBecauseOfPendingChanges,
            WarnAboutPendingChanges,
            AskToShelvePendingChanges,
            AskToShelveOrBringPendingChanges,

            // The names the command line reads the same actions by.
            SwitchAllowed = Continue,
            PendingChangesFound = WarnAboutPendingChanges,
            PendingChangesError = FailBecauseOfPendingChanges,
            PendingChangesFoundOnMountPoints = AskToShelvePendingChanges,
            PendingChangesFoundOnMountPointsButCanBringChanges = AskToShelveOrBringPendingChanges
        }

        /// <summary>
        /// Any change found by the fixed status scan gives AskToShelveOrBringPendingChanges when
        /// the user chose Shelve, and FailBecauseOfPendingChanges for every other choice, Warn and
        /// None included; only a clean workspace returns Continue. Unlike the other two methods,
        /// None does not skip the scan here.
        /// </summary>
        public static Action CalculateForPartialSwitch(
            WorkspaceInfo wkInfo,
            UserAction pendingChangesAction,
            IProgressNotifier progressNotifier,
            ICmdNotifier notifier)
        {
            if (!HasPendingChangesOnPartialWorkspace(wkInfo, progressNotifier, notifier))
                return Action.Continue;

            return pendingChangesAction == UserAction.Shelve
                ? Action.AskToShelveOrBringPendingChanges
                : Action.FailBecauseOfPendingChanges;
        }

        public static Action CalculateForSwitch(
            WorkspaceInfo wkInfo,
            WorkspaceSelector newSelector,
            UpdateFlags updateFlags,
            SetSelectorFlags setSelectorFlags,
            UserAction pendingChangesAction,
            IProgressNotifier progressNotifier,
            ICmdNotifier notifier)
        {
            // SkipCheckChanges bypasses every check below, including the controlled-change
            // comparison.
            if (IsFlagSet(SetSelectorFlags.SkipCheckChanges, setSelectorFlags))
                return Action.Continue;

            // The handlers and locator are fetched before any check, but only the selector
            // comparisons use them.
            IWorkspaceTreeHandler wkTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            ISelectorHandler selectorHandler =
                CmConnection.Get().GetSelectorHandler();

            ServerLocator serverLocator = ServerLocator.Get();

            // Unless the user chose Shelve, controlled changes must fit the target: same
            // repository, server, branch and changeset, and no label or shelve. This runs even for
            // None, so None can still fail.
            if (pendingChangesAction != UserAction.Shelve)
            {
                if (!ControlledChangesAllowSwitch(
                        wkInfo, newSelector, wkTreeHandler, selectorHandler, serverLocator))
                {
                    return Action.FailBecauseOfPendingChanges;
                }
            }

            // None returns before the workspace scan, so only the controlled-change check above
            // can stop it.
            if (pendingChangesAction == UserAction.None)
                return Action.Continue;

             if (!HasPendingChangesOnCompleteWorkspace(
                        wkInfo, updateFlags, pendingChangesAction, progressNotifier, notifier))
             {
                 return Action.Continue;
             }

            // Only Shelve, and any UserAction not listed here, get past this switch.
            switch (pendingChangesAction)
            {
                case UserAction.Fail:
                    return Action.FailBecauseOfPendingChanges;

                case UserAction.Warn:
                        return Action.WarnAboutPendingChanges;
            }

            // A workspace currently on a label never gets the shelve offer; it fails even though
            // the user chose Shelve.
            if (IsSwitchFromLabel(wkInfo))
                return Action.FailBecauseOfPendingChanges;
            
            // Example: a target on another branch of the same repository gives
            // AskToShelveOrBringPendingChanges, while a target in another repository, or one that
            // names a label, gives AskToShelvePendingChanges.
            return CanBringChangesToNewWorkspaceConfiguration(
                wkInfo, newSelector, wkTreeHandler, selectorHandler, serverLocator)
                ? Action.AskToShelveOrBringPendingChanges : Action.AskToShelvePendingChanges;
        }

        /// <summary>
        /// Follows the switch path without the selector comparisons: None, then the scan, then Fail
        /// or Warn. Every remaining action, Shelve included, gets AskToShelveOrBringPendingChanges
        /// with no repository check.
        /// </summary>
        public static Action CalculateForUpdate(
            WorkspaceInfo wkInfo,
            UpdateFlags updateFlags,
            UserAction pendingChangesAction,
            IProgressNotifier progressNotifier,
            ICmdNotifier notifier)
        {
            if (pendingChangesAction == UserAction.None)
                return Action.Continue;

            if (!HasPendingChangesOnCompleteWorkspace(
                    wkInfo, updateFlags, pendingChangesAction, progressNotifier, notifier))
            {
                return Action.Continue;
            }

            switch (pendingChangesAction)
            {
                case UserAction.Fail:
                    return Action.FailBecauseOfPendingChanges;

                case UserAction.Warn:
                    return Action.WarnAboutPendingChanges;
            }

            return Action.AskToShelveOrBringPendingChanges;
        }

        /// <summary>
        /// Partial workspaces use a fixed option set regardless of update flags or action. A null
        /// or empty Changes list counts as no pending changes.
        /// </summary>
        static bool HasPendingChangesOnPartialWorkspace(
            WorkspaceInfo wkInfo,
            IProgressNotifier progressNotifier,
            ICmdNotifier notifier)
        {
            NotifyCmdStage.Notify(
                notifier, progressNotifier, BaseCommandsLocalization.Name.SearchingForChanged);

            WorkspaceStatusCmdImpl statusImpl =
                new WorkspaceStatusCmdImpl(null);

            WorkspaceStatusResult status = statusImpl.GetChanges(
                wkInfo,
                WorkspaceStatusOptions.FindChanged |
                WorkspaceStatusOptions.FindCheckouts |
                WorkspaceStatusOptions.FindAdded |
                WorkspaceStatusOptions.FindDeleted |
                WorkspaceStatusOptions.FindMoved |
                WorkspaceStatusOptions.FindCopied |
                WorkspaceStatusOptions.FindReplaced,
                new MovedMatchingOptions());

            return status.Changes != null && status.Changes.Count > 0;
        }

        static bool HasPendingChangesOnCompleteWorkspace(
            WorkspaceInfo wkInfo,
            UpdateFlags updateFlags,
            UserAction pendingChangesAction,
            IProgressNotifier progressNotifier,
            ICmdNotifier notifier)
        {
            NotifyCmdStage.Notify(
                notifier, progressNotifier, BaseCommandsLocalization.Name.SearchingForChanged);

            WorkspaceStatusCmdImpl statusImpl =
                new WorkspaceStatusCmdImpl(null);

            WorkspaceStatusResult status = statusImpl.GetChanges(
                wkInfo, GetWorkspaceStatusOptions(updateFlags, pendingChangesAction), new MovedMatchingOptions());            

            return status.Changes != null && status.Changes.Count > 0;
        }

        /// <summary>
        /// Example: Warn with a fast update gives FindChanged | FindLocallyDeleted |
        /// ShowHiddenChanges, and Shelve without a fast update gives FindChanged |
        /// FindAllControlledChanges | FindAllLocalChanges.
        /// </summary>
        static WorkspaceStatusOptions GetWorkspaceStatusOptions(
            UpdateFlags updateFlags,
            UserAction pendingChangesAction)
        {
            WorkspaceStatusOptions result = WorkspaceStatusOptions.FindChanged;

            if (CheckUpdateFlags.IsFastUpdate(updateFlags))
            {
                result |= WorkspaceStatusOptions.FindLocallyDeleted;
                result |= WorkspaceStatusOptions.ShowHiddenChanges;
            }

            if (pendingChangesAction == UserAction.Shelve)
            {
                result |= WorkspaceStatusOptions.FindAllControlledChanges;
                result |= WorkspaceStatusOptions.FindAllLocalChanges;
            }

            return result;
        }

        /// <summary>
        /// Without a controlled changes tree any target is allowed; otherwise the stricter
        /// comparison decides.
        /// </summary>
        static bool ControlledChangesAllowSwitch(
            WorkspaceInfo wkInfo,
            WorkspaceSelector newSelector,
            IWorkspaceTreeHandler wkTreeHandler,
            ISelectorHandler selectorHandler,
            ServerLocator serverLocator)
        {
            if (!HasControlledChanges(wkInfo))
                return true;

            return CanSetSelectorWithControlledChanges(
                wkInfo, newSelector, wkTreeHandler, selectorHandler, serverLocator);
        }

        /// <summary>
        /// Label and shelve targets are rejected outright. Otherwise repository, branch and
        /// changeset must all match, and &amp;&amp; skips the later handler lookups after the first
        /// mismatch.
        /// </summary>
        static bool CanSetSelectorWithControlledChanges(
            WorkspaceInfo wkInfo,
            WorkspaceSelector newSelector,
            IWorkspaceTreeHandler wkTreeHandler,
            ISelectorHandler selectorHandler,
            ServerLocator serverLocator)
        {
            if (IsSwitchToLabel(newSelector) ||
                IsSwitchToShelve(newSelector))
            {
                return false;
            }

            return IsSameRepInfo(
                        wkInfo, newSelector, wkTreeHandler, selectorHandler, serverLocator) &&
                    IsSameBranch(wkInfo, newSelector, wkTreeHandler, selectorHandler) &&
                    IsSameChangeset(wkInfo, newSelector, wkTreeHandler, selectorHandler);
        }

        /// <summary>
        /// Looser than CanSetSelectorWithControlledChanges: only repository and server must match,
        /// so the branch or changeset may differ.
        /// </summary>
        static bool CanBringChangesToNewWorkspaceConfiguration(
            WorkspaceInfo wkInfo,
            WorkspaceSelector newSelector,
            IWorkspaceTreeHandler wkTreeHandler,
            ISelectorHandler selectorHandler,
            ServerLocator serverLocator)
        {
            if (IsSwitchToLabel(newSelector) ||
                IsSwitchToShelve(newSelector))
            {
                return false;
            }

            return IsSameRepInfo(
                    wkInfo, newSelector, wkTreeHandler, selectorHandler, serverLocator);
        }

        /// <summary>
        /// True if any item of any repository selector names a label; a selector with no items
        /// returns false.
        /// </summary>
        static bool IsSwitchToLabel(WorkspaceSelector wkSel)
        {
            foreach (RepositorySelector repSelector in wkSel.Selectors)
            {
                foreach (ItemSelector item in repSelector.items)
                {
                    if (item.label != null)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same walk as IsSwitchToLabel, but it looks for shelve items.
        /// </summary>
        static bool IsSwitchToShelve(WorkspaceSelector wkSel)
        {
            foreach (RepositorySelector repSelector in wkSel.Selectors)
            {
                foreach (ItemSelector item in repSelector.items)
                {
                    if (item.shelve != null)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the workspace's current selector and extracts its label into the ref strings,
        /// which start empty. A null or empty label means the workspace is not on a label.
        /// </summary>
        static bool IsSwitchFromLabel(
            WorkspaceInfo wkInfo)
        {
            BaseCommandsImpl baseCommandsImpl = new BaseCommandsImpl();

            WorkspaceSelector currentWkSelector =
                baseCommandsImpl.GetWorkspaceSelector(wkInfo);

            string currentRepoName = string.Empty;
            string currentRepoServer = string.Empty;
            string currentLabel = string.Empty;
            string currentChangeset = string.Empty;
            string currentBranch = string.Empty;

            baseCommandsImpl.GetSelectorUserInformation(
                currentWkSelector, ref currentRepoName, ref currentRepoServer,
                ref currentLabel, ref currentChangeset, ref currentBranch,
                false);

            return !string.IsNullOrEmpty(currentLabel);
        }

        static bool IsSameRepInfo(
            WorkspaceInfo wkInfo,
            WorkspaceSelector newSelector,
            IWorkspaceTreeHandler wkTreeHandler,
            ISelectorHandler selectorHandler,
            ServerLocator serverLocator)
        {
            // A workspace with no root tree node counts as a match.
            WorkspaceTreeNode wkRootNode =
                wkTreeHandler.WkGetWorkspaceTreeNode(wkInfo, wkInfo.ClientPath);

            if (wkRootNode == null)
                return true;

            RepositoryInfo repToSet = selectorHandler.GetTargetRepInfo(newSelector);

            // Repository ids are compared first, so the server comparison runs only when the ids
            // match.
            if (!wkRootNode.RevInfo.RepId.Equals(repToSet.Id))
                return false;

            return serverLocator.AreSameServer(wkRootNode.RepSpec.Server, repToSet.Server);
        }

        static bool IsSameBranch(
            WorkspaceInfo wkInfo,
            WorkspaceSelector newWkSel,
            IWorkspaceTreeHandler wkTreeHandler,
            ISelectorHandler selectorHandler)
        {
            // -1 is treated as no branch to compare, so any target passes.
            long changesBranchId = wkTreeHandler.GetLoadedBranchIdBasedOnChanges(wkInfo);
            if (changesBranchId == -1)
                return true;

            BranchInfo newBranchInfo = selectorHandler.GetTargetBranchInfo(newWkSel);

            return changesBranchId == newBranchInfo.Id;
        }

        static bool IsSameChangeset(
            WorkspaceInfo wkInfo,
            WorkspaceSelector newWkSel,
            IWorkspaceTreeHandler wkTreeHandler,
            ISelectorHandler selectorHandler)
        {
            // -1 is treated as no changeset to compare, so any target passes.
            long changesetId = wkTreeHandler.GetLoadedChangeset(wkInfo);
            if (changesetId == -1)
                return true;

            long newChangesetId = selectorHandler.GetTargetChangeset(newWkSel);

            return changesetId == newChangesetId;
        }

        /// <summary>
        /// Any non-null changes tree counts as controlled changes, whatever it contains.
        /// </summary>
        static bool HasControlledChanges(WorkspaceInfo wkInfo)
        {
            TreeChangedNode wkChanges = BaseCommandsImpl.GetChangesTree(wkInfo);
            return wkChanges != null;
        }

        /// <summary>
        /// True only if every bit of flagToCheck is set in flags. The flag to check comes first
        /// here, the reverse of the helper in SetSelectorCmdImpl.
        /// </summary>
        static bool IsFlagSet(
            SetSelectorFlags flagToCheck, SetSelectorFlags flags)
        {
            return (flags & flagToCheck) == flagToCheck;
        }
    }
}
