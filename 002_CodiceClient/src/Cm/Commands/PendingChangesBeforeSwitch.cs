/*
 * Decides whether a switch, partial switch or update may go ahead when the workspace has pending
 * changes. Each entry point reads the configured pending-changes action and asks
 * PendingChangesBeforeSwitchAction which case applies. It then continues, throws, asks whether to
 * continue, or asks whether to shelve. For a shelve, existing shelved changes are looked up first;
 * then local changes are applied, the pending changes are shelved and undone, and earlier shelves
 * are deleted for a plain Shelve answer. The result tells the caller whether to switch and, for
 * shelve-and-bring, which shelveset PendingChangesAfterSwitch should apply.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Selectors;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;

using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    class PendingChangesBeforeSwitch
    {
        /// <summary>
        /// The questioners and shelve operations may be null; the paths that need them then throw
        /// instead of prompting.
        /// </summary>
        internal PendingChangesBeforeSwitch(
            IContinueWithPendingChangesQuestioner continueQuestioner,
            IShelvePendingChangesQuestioner shelveQuestioner,
            IShelveBeforeSwitchOperations shelveBeforeSwitchOperations,
            bool isOutputFormatForced,
            IProgressNotifier progressNotifier,
            ICmdNotifier notifier)
        {
            mContinueQuestioner = continueQuestioner;
            mShelveQuestioner = shelveQuestioner;
            mShelveBeforeSwitchOperations = shelveBeforeSwitchOperations;
            mIsOutputFormatForced = isOutputFormatForced;
            mProgressNotifier = progressNotifier;
            mNotifier = notifier;
        }

        /// <summary>
        /// A partial switch is stricter: the fail and warn cases both throw CmClientException, with
        /// no continue question.
        /// </summary>
        internal PendingChangesBeforeSwitchResult AllowPartialSwitch(
            WorkspaceInfo wkInfo)
        {
            UserAction pendingChanges = GetPendingChangesOnSwitchAction(mIsOutputFormatForced);

            PendingChangesBeforeSwitchAction.Action action =
                PendingChangesBeforeSwitchAction.CalculateForPartialSwitch(
                    wkInfo, pendingChanges, mProgressNotifier, mNotifier);

            switch (action)
            {
                case PendingChangesBeforeSwitchAction.Action.Continue:
                    return PendingChangesBeforeSwitchResult.SwitchAllowed;
                case PendingChangesBeforeSwitchAction.Action.FailBecauseOfPendingChanges:
                    throw new CmClientException(
                        "CANNOT_SWITCH_WITH_PENDING_CHANGES");
                case PendingChangesBeforeSwitchAction.Action.WarnAboutPendingChanges:
                    throw new CmClientException(
                        "CANNOT_SWITCH_WITH_PENDING_CHANGES");
                case PendingChangesBeforeSwitchAction.Action.AskToShelvePendingChanges:
                case PendingChangesBeforeSwitchAction.Action.AskToShelveOrBringPendingChanges:
                    return AskToShelvePendingChangesOnPartialWorkspace(
                        wkInfo, action);
                default:
                    throw new Exception(
                        "Unknown PendingChangesBeforeSwitchAction.Action");
            }
        }

        /// <summary>
        /// For a full switch, Fail throws PendingChangesException, Warn asks whether to continue,
        /// and the shelve cases prompt. Each case falls back to an exception carrying the switch
        /// error text.
        /// </summary>
        internal PendingChangesBeforeSwitchResult AllowSwitch(
            WorkspaceInfo wkInfo,
            WorkspaceSelector newSelector,
            UpdateFlags updateFlags,
            SetSelectorFlags setSelectorFlags)
        {
            UserAction pendingChanges = GetPendingChangesOnSwitchAction(mIsOutputFormatForced);

            PendingChangesBeforeSwitchAction.Action action =
                PendingChangesBeforeSwitchAction.CalculateForSwitch(
                    wkInfo, newSelector, updateFlags, setSelectorFlags,
                    pendingChanges, mProgressNotifier, mNotifier);

            switch (action)
            {
                case PendingChangesBeforeSwitchAction.Action.Continue:
                    return PendingChangesBeforeSwitchResult.SwitchAllowed;
                case PendingChangesBeforeSwitchAction.Action.FailBecauseOfPendingChanges:
                    throw new PendingChangesException(
                        "CANNOT_SWITCH_WITH_PENDING_CHANGES");
                case PendingChangesBeforeSwitchAction.Action.WarnAboutPendingChanges:
                    return WarnAboutPendingChanges(
                        "CANNOT_SWITCH_WITH_PENDING_CHANGES");
                case PendingChangesBeforeSwitchAction.Action.AskToShelvePendingChanges:
                case PendingChangesBeforeSwitchAction.Action.AskToShelveOrBringPendingChanges:
                    return AskToShelvePendingChangesOnCompleteWorkspace(
                        wkInfo, action, "CANNOT_SWITCH_WITH_PENDING_CHANGES");
                default:
                    throw new Exception(
                        "Unknown PendingChangesBeforeSwitchAction.Action");
            }
        }

        /// <summary>
        /// Uses the same handling as AllowSwitch but with the update error text, and the
        /// calculation takes no selector.
        /// </summary>
        internal PendingChangesBeforeSwitchResult AllowUpdate(
            WorkspaceInfo wkInfo, UpdateFlags updateFlags)
        {
            UserAction pendingChanges = GetPendingChangesOnSwitchAction(mIsOutputFormatForced);

            PendingChangesBeforeSwitchAction.Action action =
                PendingChangesBeforeSwitchAction.CalculateForUpdate(
                    wkInfo, updateFlags, pendingChanges,
                    mProgressNotifier, mNotifier);

            switch (action)
            {
                case PendingChangesBeforeSwitchAction.Action.Continue:
                    return PendingChangesBeforeSwitchResult.SwitchAllowed;
                case PendingChangesBeforeSwitchAction.Action.FailBecauseOfPendingChanges:
                    throw new PendingChangesException(
                        "CANNOT_UPDATE_WITH_PENDING_CHANGES");
                case PendingChangesBeforeSwitchAction.Action.WarnAboutPendingChanges:
                    return WarnAboutPendingChanges(
                        "CANNOT_UPDATE_WITH_PENDING_CHANGES");
                case PendingChangesBeforeSwitchAction.Action.AskToShelvePendingChanges:
                case PendingChangesBeforeSwitchAction.Action.AskToShelveOrBringPendingChanges:
                    return AskToShelvePendingChangesOnCompleteWorkspace(
                        wkInfo, action, "CANNOT_UPDATE_WITH_PENDING_CHANGES");
                default:
                    throw new Exception(
                        "Unknown PendingChangesBeforeSwitchAction.Action");
            }
        }

        /// <summary>
        /// Without a continue questioner the warning becomes a failure. Otherwise a Yes answer
        /// allows the switch, and No returns SwitchNotAllowed instead of throwing.
        /// </summary>
        PendingChangesBeforeSwitchResult WarnAboutPendingChanges(string errorMessage)
        {
            if (mContinueQuestioner == null)
            {
                throw new PendingChangesException(errorMessage);
            }

            return mContinueQuestioner.ContinueWithPendingChanges() ?
                PendingChangesBeforeSwitchResult.SwitchAllowed :
                PendingChangesBeforeSwitchResult.SwitchNotAllowed;
        }

        /// <summary>
        /// In the partial-switch variant, missing collaborators raise CmClientException with the
        /// switch text.
        /// </summary>
        PendingChangesBeforeSwitchResult AskToShelvePendingChangesOnPartialWorkspace(
            WorkspaceInfo wkInfo, PendingChangesBeforeSwitchAction.Action action)
        {
            if (mShelveQuestioner == null || mShelveBeforeSwitchOperations == null)
            {
                throw new CmClientException(
                    "CANNOT_SWITCH_WITH_PENDING_CHANGES");
            }

            return AskToShelvePendingChanges(wkInfo, action);
        }

        /// <summary>
        /// In the complete-workspace variant, missing collaborators raise PendingChangesException
        /// with the caller's text for either switch or update.
        /// </summary>
        PendingChangesBeforeSwitchResult AskToShelvePendingChangesOnCompleteWorkspace(
            WorkspaceInfo wkInfo,
            PendingChangesBeforeSwitchAction.Action action,
            string errorMessage)
        {
            if (mShelveQuestioner == null || mShelveBeforeSwitchOperations == null)
            {
                throw new PendingChangesException(errorMessage);
            }

            return AskToShelvePendingChanges(wkInfo, action);
        }

        PendingChangesBeforeSwitchResult AskToShelvePendingChanges(
            WorkspaceInfo wkInfo,
            PendingChangesBeforeSwitchAction.Action action)
        {
            // Existing shelved changes are read before the new shelve is created, so the list
            // deleted later for a plain Shelve never includes the shelve made here.
            ICalculateShelvedChanges calculateShelvedChangesOperation =
                new CalculateShelvedChanges(new BaseCommandsImpl());

            ShelvedChangesInfo shelvedChanges =
                calculateShelvedChangesOperation.GetShelvedChanges(wkInfo);

            // Bringing changes is offered only for AskToShelveOrBringPendingChanges. The overwrite
            // warning appears only when at least one shelved change already exists: two existing
            // shelves give true, and a later Shelve answer deletes both.
            ShelvePendingChangesAction shelvePendingChangesAction =
                mShelveQuestioner.ShelvePendingChanges(null, null,
                    action == PendingChangesBeforeSwitchAction.Action.AskToShelveOrBringPendingChanges,
                    shelvedChanges.ShelvedChanges.Count > 0);

            // Cancel returns before the workspace is touched.
            if (shelvePendingChangesAction == ShelvePendingChangesAction.Cancel)
                return PendingChangesBeforeSwitchResult.SwitchNotAllowed;

            // The order matters here. The paths from applying local changes feed both later steps,
            // and undo runs only after the shelve exists, so the changes are stored before they
            // leave the workspace.
            var localPathsToInclude =
                mShelveBeforeSwitchOperations.ApplyLocalChanges(wkInfo);

            long createdShelveId =
                mShelveBeforeSwitchOperations.ShelvePendingChanges(wkInfo, localPathsToInclude);

            mShelveBeforeSwitchOperations.UndoPendingChanges(wkInfo, localPathsToInclude);

            // Only a plain Shelve removes earlier shelves; ShelveAndBring keeps them.
            if (shelvePendingChangesAction == ShelvePendingChangesAction.Shelve)
            {
                DeleteShelvedChanges(shelvedChanges.RepSpec, shelvedChanges.ShelvedChanges);
            }

            // ShelveAndBring hands the new shelveset id on so it can be applied after the switch;
            // Shelve just allows the switch.
            return shelvePendingChangesAction == ShelvePendingChangesAction.ShelveAndBring ?
                PendingChangesBeforeSwitchResult.SwitchAllowedBringingChanges(createdShelveId) :
                PendingChangesBeforeSwitchResult.SwitchAllowed;
        }

        /// <summary>
        /// Deletes each listed changeset on the server of the given repository spec, using each
        /// entry's own repository id. An empty list returns before any connection is requested.
        /// </summary>
        static void DeleteShelvedChanges(
            RepositorySpec repSpec,
            System.Collections.Generic.List<ChangesetInfo> shelvedChanges)
        {
            if (shelvedChanges.Count == 0)
                return;

            CM.Interfaces.IItemHandler ih =
                CmConnection.Get().GetItemHandler(repSpec.Server);

            foreach (ChangesetInfo cs in shelvedChanges)
                ih.DeleteChangeset(cs.RepId, cs.ChangesetId);
        }

        static UserAction GetPendingChangesOnSwitchAction(bool isOutputFormatForced)
        {
            // Forced XML or machine-readable output turns a configured Shelve into Fail, because
            // shelving would prompt the user; every other configured action passes through
            // unchanged.
            UserAction action = ClientConfig.Get().GetPendingChangesOnSwitchAction();

            if (!isOutputFormatForced || action != UserAction.Shelve)
                return action;

            mLog.Warn(
                "Configured user action is Shelve, but the output format of the command is " +
                "forced (either --xml or --machinereadable options are in use). Forcing the " +
                "action to Fail to preserve a XML/machinereadable-compatible output. Options " +
                "None, Warn, and Fail are compatible with --xml and --machinereadable options.");

            return UserAction.Fail;
        }

        /// <summary>
        /// Null when the command was built without a way to ask, in which case
        /// WarnAboutPendingChanges throws.
        /// </summary>
        readonly IContinueWithPendingChangesQuestioner mContinueQuestioner;
        readonly IShelvePendingChangesQuestioner mShelveQuestioner;
        readonly IShelveBeforeSwitchOperations mShelveBeforeSwitchOperations;
        readonly bool mIsOutputFormatForced;
        readonly IProgressNotifier mProgressNotifier;
        readonly ICmdNotifier mNotifier;

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("PendingChangesBeforeSwitch");
    }
}
