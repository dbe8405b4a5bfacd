/*
 * Declares the contracts that GUI tests use to drive the client: one change-category enum and a
 * set of ITesteable interfaces. Each interface exposes a window, dialog, view or alert as clicks,
 * text entry, selection and state queries, with no behaviour of its own. Tests reach nested parts
 * through accessor members that return further interfaces, such as
 * ITesteableBranchesView.GetDynamicChangesetsView,
 * ITesteablePendingChangesView.GetTesteableDiffViewer and
 * ITesteablePreferencesWindow.GetTesteableOtherOptionsView, so the interfaces form a tree of
 * reachable views. Any state between calls is held by the implementations, not by these
 * declarations.
 */
using System.Collections.Generic;

using GuiTest.Interfaces.Diff;

namespace GuiTest.Interfaces.Plastic
{
    /// <summary>
    /// Value type of ITesteableDiffWindow.GetChangeCategory. Its first four names match that
    /// interface's IsChanged, IsAdded, IsDeleted and IsMoved predicates and the Changed, Added,
    /// Deleted and Moved count and header pairs of ITesteablePendingChangesView. IsMerged has no
    /// member here, and Unknown has no matching predicate.
    /// </summary>
    public enum EnumTestChangeCategory
    {
        Changed, Added, Deleted, Moved, Unknown
    }

    /// <summary>
    /// Source and destination each get an editability query, a text getter and a chooser button, so
    /// a test can check both sides in the same way before choosing Create or Cancel.
    /// </summary>
    public interface ITesteableAddRuleDialog
    {
        bool IsSourceBranchEditable();
        bool IsDestinationBranchEditable();
        string GetNotificationLabelText();
        string GetSourceBranch();
        string GetDestinationBranch();
        void ClickChooseSourceBranchButton();
        void ClickChooseDestinationBranchButton();
        void ClickCreateButton();
        void ClickCancelButton();
    }

    public interface ITesteableApplication
    {
        void ClickRepositoriesViewAppMenuItem();
        void ClickWorkspacesViewAppMenuItem();
        void ClickToggleToolbarAppMenuItem();
        void ClickSwitcherWindowAppMenuItem();
        void ClickFirstPlasticWindowAppMenuItem();
        /// <summary>
        /// Returns the same ITesteableSwitcherWindow type that
        /// GuiTesteableServices.GetTesteableSwitcher obtains from the window handler. This member
        /// reaches it through the application after a window has closed.
        /// </summary>
        ITesteableSwitcherWindow GetTesteableSwitcherAfterClosingWindow();
        bool IsApplicationClosed();
        bool IsSwitcherOpened();
    }

    /// <summary>
    /// The Ok button caption is readable through GetOkButtonText, so a test can tell which mode the
    /// dialog was opened in, going by that text alone.
    /// </summary>
    public interface ITesteableAttributeDataDialog
    {
        void ChangeNameEntry(string text);
        void ChangeCommentEntry(string text);
        void ClickOkButton();
        void ClickCancelButton();
        string GetOkButtonText();
        string GetNameEntryValue();
        string GetCommentEntryValue();
        string GetValidationText();
    }

    public interface ITesteableAttributesView
    {
        void ClickRefreshButton();
        void ClickAdvancedButton();
        bool IsRefreshButtonEnabled();
        /// <summary>
        /// Attributes, Branches, Changesets, Labels and Shelves views and the changeset explorer
        /// dialog declare the same query members: ClickAdvancedButton, ChangeQuery,
        /// ClickExecuteButton, ClickResetQueryButton and IsQueryPanelVisible. This lets tests reuse
        /// one query-panel routine across them.
        /// </summary>
        void ChangeQuery(string query);
        void ClickExecuteButton();
        void ClickResetQueryButton();
        bool IsQueryPanelVisible();
        int GetAttributesCount();
        void SelectAttribute(string attributeName);
        bool IsSelected(string attributeName);
        string GetSelectedAttributeName();
        void ClickCreateMenuItem();
        void ClickEditMenuItem();
        void ClickDeleteMenuItem();
    }

    /// <summary>
    /// Branches are picked only by name. There is no getter for the current selection, so a test
    /// confirms the choice through whatever dialog opened this one.
    /// </summary>
    public interface ITesteableBranchExplorerDialog
    {
        void ClickRefreshButton();
        bool IsRefreshButtonEnabled();
        int GetBranchesCount();
        void SelectBranch(string branchName);
        void ClickOkButton();
        void ClickCancelButton();
    }

    public interface ITesteableBranchExplorerView
    {
        void ClickRefreshButton();
        void ClickOptionsButton();
        void ClickCloseOptionsButton();
        bool IsRefreshButtonEnabled();
        /// <summary>
        /// Reads the options button as an on/off state, separate from IsOptionsViewVisible, so a
        /// test can check the button and the panel it controls independently.
        /// </summary>
        bool IsOptionsButtonStateOn();
        void ClickDisplayOptionsTabItem();
        void ClickDisplayBranches();
        void ClickDisplayFullBranchNames();
        void ClickDisplayMergeLinks();
        void ClickDisplayCrossBranchChangesetLiks();
        void ClickDisplayLabels();
        void ClickDisplayOnlyRelevantChangesets();
        string GetPropertiesObjectNameText();
        bool IsOptionsViewVisible();
    }

    public interface ITesteableBranchesView
    {
        void ClickRefreshButton();
        void ClickAdvancedButton();
        bool IsRefreshButtonEnabled();
        void ChangeQuery(string query);
        void ClickExecuteButton();
        void ClickResetQueryButton();
        bool IsQueryPanelVisible();
        int GetBranchesCount();
        void SelectBranch(string branchName);
        /// <summary>
        /// The overload with repName selects a branch by name within a named repository. The
        /// single-argument form takes only the branch name.
        /// </summary>
        void SelectBranch(string branchName, string repName);
        /// <summary>
        /// Because of params, a call with no names passes an empty array.
        /// </summary>
        void SelectBranches(params string[] branchNames);
        bool IsSelected(string branchName);
        string GetSelectedBranchName();
        void ClickCreateBranchMenuItem();
        void ClickDeleteBranchMenuItem();
        void ClickDiffBranchMenuItem();
        void ClickMergeFromBranchMenuItem();
        void ClickRenameBranchMenuItem();
        void ClickSwitchToBranchMenuItem();
        void ClickViewChangesetsMenuItem();
        void ClickPullThisBranchMenuItem();
        void ClickPullRemoteBranchMenuItem();
        void ClickPushThisBranchMenuItem();
        /// <summary>
        /// Returns the changesets view opened from this branches view. IsDynamicViewOpened reports
        /// whether such a view is currently open.
        /// </summary>
        ITesteableChangesetsView GetDynamicChangesetsView();
        bool IsDynamicViewOpened();
    }

    public interface ITesteableChangesetExplorerDialog
    {
        int GetChangesetsCount();
        /// <summary>
        /// Changeset ids are long in this dialog. ITesteableChangesetsView and
        /// ITesteableShelvesView take int ids, so a test that moves an id between them has to
        /// convert it.
        /// </summary>
        void SelectChangeset(long changesetId);
        bool IsQueryPanelVisible();
        bool IsSelected(long changesetId);
        void ChangeQuery(string query);
        bool IsRefreshButtonEnabled();
        bool IsOkButtonEnabled();
        bool IsCancelButtonEnabled();
        void ClickRefreshButton();
        void ClickOkButton();
        void ClickCancelButton();
        void ClickAdvancedButton();
        void ClickExecuteButton();
        void ClickResetQueryButton();
    }


    public interface ITesteableChangesetsView
    {
        void ClickRefreshButton();
        void ClickAdvancedButton();
        void ClickCloseSubviewButton();
        bool IsRefreshButtonEnabled();
        void ChangeQuery(string query);
        void ClickExecuteButton();
        void ClickResetQueryButton();
        void ClickClearQueryHistoryButton();
        int GetAdvancedQueryHistoryCount();
        bool IsQueryPanelVisible();
        int GetChangesetsCount();
        void SelectChangeset(int changesetId);
        /// <summary>
        /// As in the branches view, the repName overload qualifies the changeset by repository, and
        /// SelectChangesets accepts zero or more ids through params.
        /// </summary>
        void SelectChangeset(int changesetId, string repName);
        void SelectChangesets(params int[] changesetIds);
        bool IsSelected(int changesetId);
        /// <summary>
        /// Looks up a row by its changeset comment rather than by id, and returns the row position
        /// as an int.
        /// </summary>
        int GetRowIndex(string csetComment);
        string GetSelectedChangesetName();
        string GetSelectedChangesetBranch();
        void ClickCreateBranchMenuItem();
        void ClickCreateLabelMenuItem();
        void ClickDiffWithPreviousMenuItem();
        void ClickDiffSelectedChangesetsMenuItem();
        void ClickMergeFromMenuItem();
        void ClickSwitchToChangesetMenuItem();
        void ClickMoveChangesetMenuItem();
        void ClickDeleteChangesetMenuItem();
        /// <summary>
        /// Pairs with ClickCloseSubviewButton so a test can confirm the subview actually closed.
        /// </summary>
        bool IsClosed();
    }

    /// <summary>
    /// Merge now and merge later each have their own click and checked query. The child branch name
    /// entry has an enabled query so a test can see whether the chosen option unlocks it.
    /// </summary>
    public interface ITesteableCheckinMergeNeededDialog
    {
        void ClickMergeNow();
        void ClickMergeLater();
        bool IsMergeNowChecked();
        bool IsMergeLaterChecked();
        void ChangeChildBranchNameEntry(string branchName);
        bool IsChildBranchNameEntryEnabled();

        void ClickMergeButton();
        void ClickCancelButton();
    }

    /// <summary>
    /// ITesteablePreferencesWindow.GetTesteableGeneralView also returns this type, so the same
    /// contract covers both the standalone configuration window and the general preferences page.
    /// </summary>
    public interface ITesteableConfigurationWindow
    {
        void ClickConnectButton();
        void ClickCheckCredentialsButton();
        void ClickOkButton();
        void ClickCancelButton();

        void ChangeServerEntry(string text);
        void ChangeUserEntry(string text);
        void ChangePasswordEntry(string text);

        string GetServerEntryText();
        string GetUserEntryText();
        string GetPasswordEntryText();
        string GetValidationLabelText();
        string GetMessageLabelText();

        bool IsUserEntryEnabled();
        bool IsPasswordEntryVisible();
        bool IsProgressIndicatorVisible();
        bool IsValidationTextVisible();
    }

    /// <summary>
    /// Reached through ITesteableDiffViewer.GetTesteableContentControl. A message can be shown in
    /// place of content, hence the separate IsMessageVisible and GetMessage members.
    /// </summary>
    public interface ITesteableContentControl
    {
        string GetSymbolicName();
        string GetContent();
        bool IsMessageVisible();
        string GetMessage();
    }

    /// <summary>
    /// Holds two mode sub-views, one for manual naming and one for task-based creation, each
    /// reached through its own accessor.
    /// </summary>
    public interface ITesteableCreateBranchDialog
    {
        ITesteableCreateBranchManualModeView GetCreateBranchManualModeView();
        ITesteableCreateBranchTaskModeView GetCreateBranchTaskModeView();
        void ClickStbCheckButton();
        /// <summary>
        /// Takes the desired checked state as an argument. ClickStbCheckButton takes none, and
        /// IsStbCheckButtonChecked reads the state back.
        /// </summary>
        void SetSwitchToBranchCheckButton(bool bChecked);
        bool IsStbCheckButtonChecked();
        bool IsCreateButtonEnabled();
        bool IsCancelButtonEnabled();
        void ClickCreateButton();
        void ClickCancelButton();
        void ShowCreateBranchFromTaskView();
        bool IsCreateBranchFromTaskViewVisible();
        string GetNotificationLabelText();
    }

    public interface ITesteableCreateBranchManualModeView
    {
        void ChangeBranchNameEntry(string text);
        void ChangeCommentsEntry(string text);
    }

    public interface ITesteableCreateBranchTaskModeView
    {
        /// <summary>
        /// Returns the same issue-tracker contract that ITesteablePendingChangesView exposes, so
        /// mock tasks can be set up before the task list is read.
        /// </summary>
        ITesteableIssueTrackerExtension GetTesteableIssueTrackerExtension();
        string GetCommentsEntryText();
        void SetCommentsEntryText(string comments);
        string GetBranchNameEntryText();
        string GetFilterEntryText();
        void SetFilterEntryText(string filterText);
        void SetShowTasksFromAllCheckButton(bool bChecked);
        bool IsShowTasksFromAllCheckButtonEnabled();
        void SetMarkAsOpenInIssueTrackerCheckButton(bool bChecked);
        int GetTasksCount();
        void UnselectAllTasks();
        /// <summary>
        /// Tasks are selected by title. UnselectAllTasks clears any earlier choice.
        /// </summary>
        void SelectTask(string taskTitle);
    }

    public interface ITesteableCreateLabelDialog
    {
        void ChangeLabelNameEntry(string text);
        void ChangeCommentsEntry(string text);
        /// <summary>
        /// The changeset entry is typed long, for both ChangeChangesetEntry and
        /// GetChangesetEntryValue, matching ITesteableChangesetExplorerDialog, which
        /// ClickExploreChangesetButton can lead to.
        /// </summary>
        void ChangeChangesetEntry(long changeset);
        void ClickCreateButton();
        void ClickCancelButton();
        bool IsCreateButtonEnabled();
        void ClickExploreChangesetButton();
        long GetChangesetEntryValue();
        string GetValidationText();
        void SetLabelAllXlinkedRepositories(bool enabled);
        bool IsLabelAllXlinkedRepositoriesEnabled();
    }

    public interface ITesteableCreateRepositoryDialog
    {
        void ChangeRepositoryNameEntry(string repName);
        void ChangeRepositoryServerEntry(string repServer);
        void ClickCreateButton();
        void ClickCancelButton();
        string GetErrorMessage();
        bool IsCreateButtonEnabled();
    }

    public interface ITesteableCreateWorkspaceDialog
    {
        void ChangeWorkspaceNameEntry(string wkName);
        void ChangeWorkspacePathEntry(string wkPath);
        bool IsRepositoryComboBoxFilled();
        void SelectRepository(string repName);
        string GetSelectedRepositoryComboBoxText();
        void ClickChooseButton();
        void ClickCreateButton();
        void ClickCancelButton();
        string GetErrorMessage();
        string GetWorkspaceName();
        string GetWorkspacePath();
    }

    /// <summary>
    /// Target server, repository and changeset each have a getter and an enabled query. Only the
    /// server and the xlink name have setters, so repository and changeset are filled through the
    /// chooser buttons. Expansion rules are counted, added, removed and selected by source branch.
    /// </summary>
    public interface ITesteableCreateXlinkDialog
    {
        string GetTargetServer();
        string GetTargetRepository();
        string GetTargetChangeset();
        string GetXLinkName();
        string GetNotificationLabelText();
        int GetExpansionRulesCount();
        bool IsServerTextboxFocused();
        bool IsTargetRepositoryEditable();
        bool IsChangesetEditable();
        bool IsTargetServerEnabled();
        bool IsTargetRepositoryEnabled();
        bool IsChangesetEnabled();
        bool IsXLinkNameEnabled();
        bool IsWritableCheckboxEnabled();
        bool IsWritableCheckboxChecked();
        bool IsAddRuleButtonEnabled();
        bool IsRemoveRuleButtonEnabled();
        bool IsRuleListEnabled();
        bool IsRelativeServerCheckboxEnabled();

        void SetTargetServer(string targetServer);
        void SetXlinkName(string xlinkName);

        string GetOkButtonCaption();

        void ClickChooseTargetServerButton();
        void ClickChooseTargetRepositoryButton();
        void ClickChooseTargetChangesetButton();
        void ClickWritableCheckbox();
        void CLickAddRuleButton();
        void ClickRemoveRuleButton();
        void SelectExpansionRule(string srcBranch);
        void ClickOkButton();
        void ClickCancelButton();
    }

    public interface ITesteableDeleteRepositoryDialog
    {
        /// <summary>
        /// The dialog takes a typed repository name. IsOkButtonEnabled lets a test check whether
        /// the typed text unlocks Ok.
        /// </summary>
        void EnterText(string repName);
        void ClickOkButton();
        void ClickCancelButton();
        bool IsOkButtonEnabled();
    }

    public interface ITesteableDependenciesDialog
    {
        void ClickOkButton();
        void ClickCancelButton();
    }

    /// <summary>
    /// Every option is set by value: strings for the method, encodings and conflict resolution, and
    /// a bool for pending changes. None of them can be read back. Reached through
    /// ITesteablePreferencesWindow.GetDiffAndMergeView.
    /// </summary>
    public interface ITesteableDiffAndMergeView
    {
        void SetSelectedComparisonMethodEntry(string method);
        void SetSelectedDefaultEncodingEntry(string encoding);
        void SetSelectedResultEncodingEntry(string encoding);
        void SetSelectedMergeConflictResolutionOption(string resolution);
        void SetAllowMergeWithPendingChanges(bool bAllow);
    }

    public interface ITesteableDiffMessagePanel
    {
        string GetMessage();
    }

    /// <summary>
    /// Exposes three alternative displays, content, diff and message, each with its own visibility
    /// query and accessor. A test checks which one is visible before using it. Returned by
    /// ITesteableDiffWindow and ITesteablePendingChangesView.
    /// </summary>
    public interface ITesteableDiffViewer
    {
        bool IsContentControlVisible();
        bool IsDiffControlVisible();
        bool IsDiffMessagePanelVisible();
        ITesteableContentControl GetTesteableContentControl();
        ITesteableDiffControl GetTesteableDiffControl();
        ITesteableDiffMessagePanel GetTesteableDiffMessagePanel();
    }

    /// <summary>
    /// IsFilled lets a test wait for the window's rows. Changes are looked up by path string.
    /// Columns are addressed by an int index alongside GetColumnCount.
    /// </summary>
    public interface ITesteableDiffWindow
    {
        bool IsFilled();
        void Close();

        int GetRowCount();
        EnumTestChangeCategory GetChangeCategory(string cmPath);

        int GetColumnCount();
        void ClickColumnHeader(int column);
        void DoubleClickColumnHeader(int column);

        bool IsAdded(string cmPath);
        bool IsChanged(string cmPath);
        bool IsDeleted(string cmPath);
        bool IsMoved(string cmPath);

        bool IsMerged(string cmPath);

        void SelectChange(string path);

        ITesteableDiffViewer GetTesteableDiffViewer();
    }

    public interface ITesteableFilterRulesConfirmationDialog
    {
        void ClickApplyRulesToAllWorkspacesCheckButton();
        void ClickOkButton();
        void ClickCancelButton();
        bool IsApplyRulesToAllWorkspacesCheckButtonEnabled();
    }

    public interface ITesteableHistoryView
    {
        void ClickRefreshButton();
        void ClickCloseSubviewButton();
        bool IsRefreshButtonEnabled();

        int GetRevisionsCount();

        int GetHistoryRevisionsCount();

        int GetMovedRealizationsCount();

        int GetRemovedRealizationsCount();

        bool IsClosed();
    }

    /// <summary>
    /// AddMockTask registers a task by id, title, description, status and owner. Later checks use
    /// the id. IsChangesetResultLoggedIn also takes a long changeset id, matching the long ids of
    /// the changeset explorer and label dialogs.
    /// </summary>
    public interface ITesteableIssueTrackerExtension
    {
        bool IsConnected();
        void AddMockTask(string id, string title, string description, string status, string owner);
        bool WasTaskMarkedAsOpen(string taskId);
        bool IsChangesetResultLoggedIn(long changesetId, string taskId);
        int GetTimesTaskOpenedExternally(string id);
    }

    public interface ITesteableItemsView
    {
        void ClickRefreshButton();
        void ClickUpdateWorkspaceButton();
        bool IsRefreshButtonEnabled();

        /// <summary>
        /// Unlike most selection members here, SelectItem and SelectItems return a bool, so the
        /// caller learns whether the selection could be made.
        /// </summary>
        bool SelectItem(string fullPath);
        bool SelectItems(params string[] fullPaths);
        void ExpandItem(string fullPath);
        void CollapseItem(string fullPath);

        bool IsSelected(string fullPath);
        bool IsExpanded(string fullPath);
        bool ExistsItem(string fullPath);

        string GetSelectedItemName();
        string GetStatusColumnText();
        string GetTypeColumnText();
        string GetChangesetColumnText();

        void ClickAddToSourceControlMenuItem();
        void ClickAddTreeToSourceControlMenuItem();
        void ClickChangeRevisionTypeToBinaryMenuItem();
        void ClickChangeRevisionTypeToTextMenuItem();
        /// <summary>
        /// The ignored, cloaked and hidden-changes menu members take the name of a submenu entry as
        /// a string, not a fixed option.
        /// </summary>
        void ClickAddToIgnoredListBy(string submenuName);
        void ClickRemoveFromIgnoredListBy(string submenuName);
        void ClickAddToCloakedListBy(string submenuName);
        void ClickRemoveFromCloakedListBy(string submenuName);
        void ClickAddToHiddenChangesListBy(string submenuName);
        void ClickRemoveFromHiddenChangesListBy(string submenuName);
        void ClickCheckInMenuItem();
        void ClickCheckOutMenuItem();
        void ClickCutMenuItem();
        void ClickDeleteMenuItem();
        void ClickShowHistoryMenuItem();
        void ClickNewFileMenuItem();
        void ClickNewDirMenuItem();
        void ClickUndoCheckOutMenuItem();
        void ClickPasteMenuItem();
        void ClickRenameMenuItem();
        void ClickCreateXlinkMenuItem();
        void ClickEditXlinkMenuItem();

        /// <summary>
        /// The pending changes and history subviews are opened from this view. IsDynamicViewOpened
        /// reports whether one is currently open.
        /// </summary>
        ITesteablePendingChangesView GetDynamicPendingChangesView();
        ITesteableHistoryView GetDynamicHistoryView();
        bool IsDynamicViewOpened();
    }

    /// <summary>
    /// Has the same name, comment, Create, validation and xlinked-repository members as
    /// ITesteableCreateLabelDialog, but no changeset entry or explore button.
    /// </summary>
    public interface ITesteableLabelChangesetDialog
    {
        void ChangeLabelNameEntry(string text);
        void ChangeCommentsEntry(string text);
        void ClickCreateButton();
        bool IsCreateButtonEnabled();
        void ClickCancelButton();
        string GetValidationText();
        void SetLabelAllXlinkedRepositories(bool enabled);
        bool IsLabelAllXlinkedRepositoriesEnabled();
    }

    public interface ITesteableLabelsView
    {
        void ClickRefreshButton();
        void ClickAdvancedButton();
        bool IsRefreshButtonEnabled();
        void ChangeQuery(string query);
        void ClickExecuteButton();
        void ClickResetQueryButton();
        void ClickClearQueryHistoryButton();
        int GetAdvancedQueryHistoryCount();
        bool IsQueryPanelVisible();
        int GetLabelsCount();
        void SelectLabel(string labelName);
        void SelectLabel(string labelName, string repName);
        void SelectLabels(params string[] labelNames);
        bool IsSelected(string labelName);
        string GetSelectedLabelName();
        void ClickCreateLabelMenuItem();
        void ClickRenameLabelMenuItem();
        void ClickDeleteLabelMenuItem();
        void ClickApplyLabelToWorkspaceMenuItem();
        void ClickSwitchWorkspaceFromLabelMenuItem();
        void ClickCreateBranchFromLabelMenuItem();
    }

    public interface ITesteableLinkedTasksView
    {
        void ClickAddTaskButton();
        void ClickRefreshButton();
        /// <summary>
        /// Tasks here are identified by title.
        /// </summary>
        void ClickOpenInBrowserButton(string taskTitle);
        void ClickDeleteTaskButton(string taskTitle);
        int GetTaskCount();

        /// <summary>
        /// Checks the same title, description, status and owner fields that
        /// ITesteableIssueTrackerExtension.AddMockTask takes, leaving out the id.
        /// </summary>
        bool IsTaskContainedInLinkedTasksPanel(
            string title, string description, string status, string owner);

        bool IsTaskIconInTaskPanel(string title, bool shouldContainOpenIcon);
    }

    public interface ITesteableMergeExplanationView
    {
        void ClickGoToSourceButton();
        void ClickGoToDestinationButton();
        /// <summary>
        /// Base buttons are addressed by number. GetNumberOfDisplayedBaseButtons gives how many
        /// exist to choose from.
        /// </summary>
        void ClickGoToBaseButton(int baseNumber);
        int GetNumberOfDisplayedBaseButtons();

        /// <summary>
        /// The diagram is returned as an ITesteableBranchExplorerView, so tests drive it through
        /// the same members as the branch explorer.
        /// </summary>
        ITesteableBranchExplorerView GetMergeExplanationDiagram();
    }

    public interface ITesteableMergeMessageView
    {
        string GetMergeMessage();
    }

    /// <summary>
    /// Sub-views are reached through tab clicks and the explanation and message accessors.
    /// Conflicts are addressed by path, and IsItemUnderXlinkNamed takes an xlink mount point
    /// together with the path. Keep source, keep destination and rename options, plus the
    /// apply-to-next-conflicts button, drive the directory conflict panel.
    /// </summary>
    public interface ITesteableMergeView
    {
        void ClickProcessMergesButton();
        void ClickCancelMergesButton();
        void ClickCloseViewButton();
        bool IsProcessMergesButtonEnabled();
        bool IsCancelMergesButtonEnabled();
        bool IsCancelMergesButtonVisible();
        string GetProcessMergesButtonText();
        void ClickFileConflictsTabItem();
        void ClickMergeExplanationTabItem();
        ITesteableMergeExplanationView GetMergeExplanationView();
        ITesteableMergeMessageView GetMergeMessageView();
        bool IsFilled();
        void SelectItem(string cmPath);
        void SelectItems(params string[] cmPaths);
        bool HasSolvedDirectoryConflictImage(string cmPath);
        string GetResolutionMethodText(string cmPath);
        bool IsItemUnderXlinkNamed(string xlinkMountPoint, string cmPath);
        void ClickKeepSourceOption();
        void ClickKeepDestinationOption();
        void ClickRenameOption();
        void ClickApplyActionForNextConflictsButton();
        void ChangeRenameEntry(string newName);
        void ClickSolveDirectoryConflict();
        bool IsDirectoryConflictPanelVisible();
        bool IsApplyActionForNextConflictsButtonVisible();
        bool IsApplyActionForNextConflictsButtonEnabled();
        bool IsApplyActionForNextConflictsButtonChecked();
        void ClickMergeSelectedFilesMenuItem();
        void ClickMergeKeepingSourceChangesMenuItem();
        void ClickMergeKeepingWorkspaceChangesMenuItem();
        string GetNotificationMessage();
        string GetErrorMessage();
    }

    /// <summary>
    /// The child-branch and existing-branch toggles each enable a different input, whose state is
    /// read through IsChildBranchEntryEnabled and IsSelectBranchButtonEnabled.
    /// </summary>
    public interface ITesteableMoveChangesetsToBranchDialog
    {
        void ClickOkButton();
        void ClickCancelButton();
        void CheckChildBranchToggle();
        void CheckExistingBranchToggle();
        void SetChildBranchName(string name);
        void ClickSelectExistingBranchButton();
        string GetExistingBranchName();
        bool IsOkButtonEnabled();
        bool IsChildBranchEntryEnabled();
        bool IsSelectBranchButtonEnabled();
        string GetNotificationLabelText();
    }

    public interface ITesteableNewNameDialog
    {
        void ChangeNameEntry(string newDirName);
        void ClickOkButton();
        void ClickCancelButton();
    }

    public interface ITesteableOtherOptionsView
    {
        /// <summary>
        /// Picks the option by integer index rather than by name, unlike the bool setters that
        /// follow.
        /// </summary>
        void SetPendingChangesOnSwitchActionOption(int index);
        void SetFilesAsReadOnlyOption(bool isEnabled);
        void SetFileContentForChangedOption(bool isEnabled);
        void SetRevisionFileDateOption(bool isEnabled);
        void SetSupportSmbWorkspacesOption(bool isEnabled);
        void SetSameItemDifferentCaseErrorOption(bool isEnabled);
    }

    public interface ITesteablePendingChangesOptionsDialog
    {
        /// <summary>
        /// Sets every show option to the same value at once. The individual setters can then adjust
        /// single options before Save or Cancel.
        /// </summary>
        void SetAllOptions(bool bValue);
        void SetShowCheckedOutOption(bool bValue);
        void SetShowChangedOption(bool bValue);
        void SetShowPrivateOption(bool bValue);
        void SetShowIgnoreOption(bool bValue);
        void SetShowHiddenChangedOption(bool bValue);
        void SetShowManuallyDeletedOption(bool bValue);
        void SetShowManuallyMovedOption(bool bValue);

        void SetMatchBinSameExtOnlyOption(bool bValue);
        void SetMatchTextSameExtOnlyOption(bool bValue);

        void ClickSaveButton();
        void ClickCancelButton();
    }

    public interface ITesteablePendingChangesView
    {
        void ClickRefreshButton();
        void ClickCheckinButton();
        void ClickUndoButton();
        void ClickShelveButton();
        void ClickShowShelvesViewButton();
        void ClickOptionsButton();
        void ClickCloseSubviewButton();
        bool IsRefreshButtonEnabled();
        bool IsCheckinButtonEnabled();
        bool IsUndoButtonEnabled();
        bool IsOptionsButtonEnabled();
        bool IsCloseSubviewButtonEnabled();
        void AddComment(string text);
        string GetComment();
        int GetRecentCommentsCount();
        /// <summary>
        /// This List&lt;string&gt; return is the only use of the System.Collections.Generic import
        /// in this file.
        /// </summary>
        List<string> GetAllRecentComments();
        void ClickOnRecentCommentMessageMenuItem(string recentComment);
        bool IsUpdateMergeAreaVisible();
        void ClickCloseUpdateMergeButton();
        void ClickViewNewChangesButton();
        int GetRowCount();
        void ClickCheckboxAtRow(int rowIndex);
        /// <summary>
        /// The overload that takes a row's text also needs a workspace path, named
        /// wkPathToGetRenderedGtkText, which SelectChange and SelectChanges require as well.
        /// </summary>
        void ClickCheckboxAtRow(string rowText, string wkPathToGetRenderedGtkText);
        void SelectAllItems();
        void UnselectAllItems();
        void CollapseRow(int row);
        void ExpandRow(int row);
        void ExpandRow(string category);
        void SelectRow(int row);
        void SelectChange(string path, string wkPathToGetRenderedGtkText);
        void SelectChanges(string[] paths, string wkPathToGetRenderedGtkText);
        bool IsSelected(string path);
        string GetStatusColumn();
        /// <summary>
        /// Changed, Added, Deleted and Moved each have a count and a header text getter, so a test
        /// can compare a category's rows with its label.
        /// </summary>
        int GetChangedCount();
        string GetChangedHeader();
        int GetAddedCount();
        string GetAddedHeader();
        int GetDeletedCount();
        string GetDeletedHeader();
        int GetMovedCount();
        string GetMovedHeader();
        void ClickSearchMatches();
        void ClickCheckout();
        void ClickDelete();
        void ClickAddToIgnoredListBy(string submenuName);
        void ClickAddToHiddenChangesListBy(string submenuName);
        int GetPendingMergeLinksCount();
        bool IsPendingMergeLinksAreaVisible();
        bool IsClosed();
        bool IsDiffViewerVisible();
        bool IsLinkedTasksViewVisible();

        /// <summary>
        /// Opens the shelves view from here, through ClickShowShelvesViewButton, and returns it as
        /// ITesteableShelvesView.
        /// </summary>
        ITesteableShelvesView GetDynamicShelvesView();

        bool IsDynamicViewOpened();
        string GetNotificationMessage();
        ITesteableDiffViewer GetTesteableDiffViewer();
        ITesteableLinkedTasksView GetTesteableLinkedTasksView();
        ITesteableIssueTrackerExtension GetTesteableIssueTrackerExtension();
    }

    /// <summary>
    /// One contract covers every alert button. Which buttons a given alert shows depends on the
    /// implementation.
    /// </summary>
    public interface ITesteablePlasticAlert
    {
        void ClickNoButton();
        void ClickYesButton();
        void ClickDeleteButton();
        void ClickCheckinButton();
        void ClickShelveButton();
        void ClickMergeButton();
        void ClickCloseButton();
        void ClickSwitchButton();
        void ClickApplyButton();
        void ClickUndoButton();
        void ClickCancelButton();
        void ClickDeleteFromDiskButton();
        void ClickDoNoDeleteFromDiskButton();
        void ClickViewChanges();
        void ClickConfirmSwitch();
    }

    /// <summary>
    /// For each page there is a Show member, an Is...Visible query and an accessor. The diff and
    /// merge tools pages share the ITesteableToolsView type, and the general page is typed
    /// ITesteableConfigurationWindow.
    /// </summary>
    public interface ITesteablePreferencesWindow
    {
        void OpenPreferencesWindow();
        bool IsPreferencesWindowOpened();

        void ClickOkButton();

        void ShowGeneralView();
        void ShowDiffToolsView();
        void ShowMergeToolsView();
        void ShowDiffAndMergeView();
        void ShowOtherOptionsView();

        bool IsGeneralViewVisible();
        bool IsDiffAndMergeViewVisible();
        bool IsDiffToolsViewVisible();
        bool IsMergeToolsViewVisible();
        bool IsOtherOptionsViewVisible();

        ITesteableConfigurationWindow GetTesteableGeneralView();
        ITesteableDiffAndMergeView GetDiffAndMergeView();
        ITesteableToolsView GetTesteableDiffToolsView();
        ITesteableToolsView GetTesteableMergeToolsView();
        ITesteableOtherOptionsView GetTesteableOtherOptionsView();
    }

    public interface ITesteableRenameBranchDialog
    {
        void ChangeBranchNameEntry(string text);
        void ClickRenameButton();
        void ClickCancelButton();
    }

    public interface ITesteableRenameLabelDialog
    {
        void ChangeLabelNameEntry(string text);
        void ClickRenameButton();
        void ClickCancelButton();
    }

    public interface ITesteableRenameRepositoryDialog
    {
        void ChangeRepositoryNameEntry(string repName);
        void ClickRenameButton();
        void ClickCancelButton();
        string GetErrorMessage();
    }

    public interface ITesteableRenameWorkspaceDialog
    {
        void ChangeWorkspaceNameEntry(string wkName);
        void ClickRenameButton();
        void ClickCancelButton();
    }

    /// <summary>
    /// Only the source and destination server entries can be typed into. Repositories and the
    /// source branch come from the chooser buttons. Each field has an enabled query, and so does
    /// each chooser button.
    /// </summary>
    public interface ITesteableReplicationDialog
    {
        void ClickChooseSourceServerButton();
        void ClickChooseSourceRepositoryButton();
        void ClickChooseSourceBranchButton();
        void ClickChooseDestinationServerButton();
        void ClickChooseDestinationRepositoryButton();
        void ClickReplicateButton();
        void ClickCancelButton();
        bool IsReplicateButtonEnabled();

        void ChangeSourceServerEntry(string text);
        void ChangeDestinationServerEntry(string text);
        string GetSourceServerEntryText();
        string GetSourceRepositoryEntryText();
        string GetSourceBranchEntryText();
        string GetDestinationServerEntryText();
        string GetDestinationRepositoryEntryText();
        string GetProfileLabelText();
        string GetValidationLabelText();
        bool IsSourceServerEntryEnabled();
        bool IsChooseSourceServerButtonEnabled();
        bool IsSourceRepositoryEntryEnabled();
        bool IsChooseSourceRepositoryButtonEnabled();
        bool IsSourceBranchEntryEnabled();
        bool IsChooseSourceBranchButtonEnabled();
        bool IsDestinationServerEntryEnabled();
        bool IsChooseDestinationServerButtonEnabled();
        bool IsDestinationRepositoryEntryEnabled();
        bool IsChooseDestinationRepositoryButtonEnabled();
    }

    public interface ITesteableReplicationProgressPanel
    {
        void ClickCloseButton();
        void ClickRetryButton();
        bool IsCloseButtonVisible();

        string GetGlobalStageLabelText();
        string GetErrorText();
    }

    public interface ITesteableRepositoriesView
    {
        void ClickRefreshButton();

        bool IsRefreshButtonEnabled();

        int GetRepositoriesCount();

        void SelectRepository(string repName);

        void SelectRepositories(params string[] repNames);

        string GetSelectedRepositoryName();

        string GetSelectedServer();

        /// <summary>
        /// The selected server can be both read and set, which changes which server's repositories
        /// the test is looking at. The repository explorer dialog declares the same pair.
        /// </summary>
        void SetSelectedServer(string server);

        void ClickCreateRepositoryMenuItem();

        void ClickDeleteRepositoryMenuItem();

        void ClickRenameRepositoryMenuItem();
    }

    public interface ITesteableRepositoryExplorerDialog
    {
        void ClickRefreshButton();

        bool IsRefreshButtonEnabled();

        int GetRepositoriesCount();

        void SelectRepository(string repName);

        string GetSelectedServer();

        void SetSelectedServer(string server);

        void ClickOkButton();

        void ClickCancelButton();
    }

    public interface ITesteableSearchMatchesDialog
    {
        /// <summary>
        /// Takes the similarity threshold as a double. GetValidationText and IsOkButtonEnabled let
        /// a test see how the dialog judges the value.
        /// </summary>
        void SetMinAllowedSimilarity(double minAllowedSimilarity);
        bool IsRefreshButtonEnabled();
        void ClickRefreshButton();

        string GetValidationText();

        int GetMatchesCount();

        /// <summary>
        /// A match is identified by its old path and its workspace path together.
        /// </summary>
        void SelectMatch(string oldPath, string wkPath);

        bool IsOkButtonEnabled();

        void ClickOkButton();

        void ClickCancelButton();
    }

    /// <summary>
    /// Besides selecting tasks by title, the dialog exposes the task textbox content for get and
    /// set, and a notification text for the outcome.
    /// </summary>
    public interface ITesteableSelectTasksToBeLinkedDialog
    {
        void SelectTask(string taskTitle);
        void SelectAllTasks();
        void UnselectAllTasks();
        string GetTaskTextboxContent();
        void SetTaskTextboxContent(string content);
        int GetTaskCount();
        void ClickShowTasksFromAllCheckButton();
        void ClickMarkTasksToBeOpenButton();
        void ClickOkButton();
        void ClickCancelButton();
        bool IsOkButtonEnabled();
        string GetNotificationText();
    }

    public interface ITesteableServerExplorerDialog
    {
        int GetServersCount();

        void SelectServer(string serverName);

        void ClickOkButton();

        void ClickCancelButton();
    }

    public interface ITesteableShelvesView
    {
        void ClickRefreshButton();
        void ClickAdvancedButton();
        void ClickCloseSubviewButton();
        bool IsRefreshButtonEnabled();
        void ChangeQuery(string query);
        void ClickExecuteButton();
        void ClickResetQueryButton();
        void ClickClearQueryHistoryButton();
        int GetAdvancedQueryHistoryCount();
        bool IsQueryPanelVisible();
        int GetShelvesCount();
        /// <summary>
        /// Shelves are selected by an int named changesetId, matching ITesteableChangesetsView and
        /// differing from the long ids of the changeset explorer dialog.
        /// </summary>
        void SelectShelve(int changesetId);
        void SelectShelves(params int[] changesetIds);
        bool IsSelected(int changesetId);
        string GetSelectedShelveName();
        void ClickViewShelveMenuItem();
        void ClickApplyShelveInWorkspaceMenuItem();
        void ClickDeleteShelveMenuItem();
        bool IsClosed();
    }
}
