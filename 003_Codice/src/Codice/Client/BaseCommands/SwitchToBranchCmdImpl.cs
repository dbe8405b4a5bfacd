/*
 * Switches a workspace to a label, branch, changeset or shelve. Each public SwitchTo method wraps
 * its target in a selector entry. BuildNewSelector asks the server's selector handler to rewrite
 * the workspace selector for that entry. SetSelectorAndUpdate then reports the switch stage and
 * passes the selector to a SetSelectorCmdImpl, together with the format, XML, flag, notifier and
 * merge settings captured in the constructor. Callers that already have a selector text can call
 * SetSelectorAndUpdate directly.
 */
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class SwitchToBranchCmdImpl : CmdImpl
    {
        public SwitchToBranchCmdImpl(
            WorkspaceInfo wkInfo,
            string formatString,
            XmlOutputConfig xmlConfig,
            UpdateFlags updFlags,
            SetSelectorFlags setSelectorFlags,
            IProgressNotifier progressNotifier,
            ICmdNotifier notifier,
            ICmdNotifier updateNotifier,
            IRunMergeDuringUpdate mergeController) : base(notifier)
        {
            mWkInfo = wkInfo;
            mFormatString = formatString;
            mXmlConfig = xmlConfig;
            mUpdFlags = updFlags;
            mSetSelectorFlags = setSelectorFlags;
            mProgressNotifier = progressNotifier;
            mUpdateNotifier = updateNotifier;
            mMergeForUpdateController = mergeController;
            // The inner command shares this command's notifier and progress notifier. The separate
            // update notifier is passed on only at update time.
            mSetSelectorCmdImpl = new SetSelectorCmdImpl(mCmdNotifier, mProgressNotifier);
        }

        /// <summary>
        /// This method is static, so a selector can be computed without building the command or
        /// running an update.
        /// </summary>
        public static string BuildNewSelector(
            WorkspaceInfo wkInfo, SwitchToSelectorEntry switchEntry)
        {
            try
            {
                ISelectorHandler selectorHandler =
                    CmConnection.Get().GetSelectorHandler();

                return selectorHandler.SwitchWorkspaceSelector(
                    wkInfo, new SwitchToSelectorEntry[] { switchEntry });
            }
            catch (CmException ex)
            {
                // Only this error key falls back to a local selector; any other CmException
                // propagates.
                if (ex.KeyMessage != "SWITCH_SELECTOR_ERROR_NO_REP_FOUND_ONLY_ONE_RULE")
                    throw;

                // The fallback builds the selector from the switch entry alone, without the
                // server's rewrite of the current selector.
                return SelectorBuilder.GetSelectorFromSwitchEntry(switchEntry);
            }
        }

        public IUpdateResult SwitchToLabel(RepositoryInfo repInfo, MarkerInfo mk)
        {
            return SwitchTo(
                new SwitchToLabelSelectorEntry(repInfo, mk.Name));
        }

        public IUpdateResult SwitchToBranch(RepositoryInfo repInfo, BranchInfo br)
        {
            return SwitchTo(
                new SwitchToBranchSelectorEntry(repInfo, br.Name));
        }

        public IUpdateResult SwitchToChangeset(
            RepositoryInfo repInfo, BranchInfo br, ChangesetInfo cs)
        {
            // The changeset is identified by its branch name plus its id as decimal text.
            return SwitchTo(
                new SwitchToChangesetSelectorEntry(
                    repInfo, br.Name, cs.ChangesetId.ToString()));
        }

        public IUpdateResult SwitchToShelve(
            RepositoryInfo repInfo, ChangesetInfo shInfo)
        {
            // The changeset id is negated before being turned into text, so an id of -5 becomes
            // "5".
            return SwitchTo(
                new SwitchToShelveSelectorEntry(
                    repInfo, (-shInfo.ChangesetId).ToString()));
        }

        IUpdateResult SwitchTo(SwitchToSelectorEntry switchEntry)
        {
            string newSelector = BuildNewSelector(mWkInfo, switchEntry);

            return SetSelectorAndUpdate(newSelector);
        }

        public IUpdateResult SetSelectorAndUpdate(string selector)
        {
            // The switch stage is reported before the selector is set and the update starts.
            NotifyPerformingSwitchStatus();

            return mSetSelectorCmdImpl.SetSelectorAndUpdate(
                mWkInfo, mFormatString, mXmlConfig, selector, mUpdFlags,
                mSetSelectorFlags, mUpdateNotifier, mMergeForUpdateController);
        }

        void NotifyPerformingSwitchStatus()
        {
            // With neither notifier present, nothing is reported.
            if (mProgressNotifier == null && mCmdNotifier == null)
                return;

            string performingSwitchMsg = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.PerformingSwitch);

            // The message goes out both as text and as a "STAGE" key-value pair.
            NotifyRawMessage(performingSwitchMsg, new object[] { "STAGE", performingSwitchMsg });

            if (mProgressNotifier == null)
                return;

            // The progress display is updated only when a progress notifier was given.
            mProgressNotifier.SetProgressElement(
                new ProgressEventArgs(performingSwitchMsg));
        }

        readonly WorkspaceInfo mWkInfo;
        readonly string mFormatString;
        readonly XmlOutputConfig mXmlConfig;
        readonly UpdateFlags mUpdFlags;
        readonly SetSelectorFlags mSetSelectorFlags;
        readonly IProgressNotifier mProgressNotifier;
        readonly ICmdNotifier mUpdateNotifier;
        readonly IRunMergeDuringUpdate mMergeForUpdateController;
        readonly SetSelectorCmdImpl mSetSelectorCmdImpl;
    }
}
