/*
 * Builds a welcome-flow panel that creates a workspace for a cloud organization. The workspace is
 * either linked to an existing repository and branch or created with no connection. The
 * constructor builds the controls, sets up client configuration for the organization and user, and
 * then loads the organization's repositories on a modal background waiter. Selecting a repository
 * loads its main branch the same way, and both steps refresh the workspace name proposed by the
 * user assistant. The two radio panels switch modes, and the repository combo box's enabled state
 * serves as the current-mode flag. The Create button passes the collected data to
 * CreateWorkspace.Run, which reports back through the CreateWorkspace.INotify methods here, while
 * the host is told to go back or continue through INotify.
 */
using AppUiFramework.Controls;
using AppUiFramework.Exceptions;
using Avalonia.Controls;
using PlasticAvalonia.Ui;
using PlasticAvalonia.WorkspaceWindow.ExplorerDialogs;
using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Client.Common.Threading;
using PlasticGui;
using PlasticGui.Help;

using AppUiFramework;
using static AppUiFramework.ControlBuilder;
using Avalonia.Layout;
using System;
using System.Collections.Generic;
using System.Linq;
using VcsTray.CloudDrive.Welcome.Operations;

namespace VcsTray.CloudDrive.Welcome
{
    /// <summary>
    /// Implements CreateWorkspace.INotify so CreateWorkspace.Run can report success or an error
    /// message back to this panel, passed as the last argument in CreateButton_Click.
    /// </summary>
    internal class CreateWorkspacePanel : DockPanel, CreateWorkspace.INotify
    {
        /// <summary>
        /// Callbacks to the hosting flow. The panel moves to another step only through these calls.
        /// </summary>
        internal interface INotify
        {
            void GoBackToSignInPanel();
            void GoBackToSelectOrganizationPanel(string user, List<string> organizations);
            /// <summary>
            /// Called with mOrganization as the cloudServer argument once the workspace has been
            /// created.
            /// </summary>
            void ContinueToSelectCloudDrivePath(string cloudServer);
        }

        internal CreateWorkspacePanel(
            string user,
            string organization,
            List<string> organizations,
            CmConnection cmConnection,
            Window parentWindow,
            GuiHelpEvents guiHelpEvents,
            INotify notify)
        {
            mUser = user;
            mOrganization = organization;
            mOrganizations = organizations;
            mCmConnection = cmConnection;
            mParentWindow = parentWindow;
            mGuiHelpEvents = guiHelpEvents;
            mNotify = notify;

            // The assistant is seeded with the workspace list returned by Plastic.API at
            // construction time. Later it supplies the proposed workspace name whenever the
            // repository or branch changes.
            mCreateWorkspaceDialogUserAssistant = CreateWorkspaceDialogUserAssistant.ForWkName(
                Plastic.API.GetAllWorkspacesArray());

            // Must run before the repository load below, because the Create* methods it calls
            // assign every control field that LoadRepositoriesInComboBox receives, and also
            // mProgressControls. Called earlier, those arguments would be null.
            BuildComponents(organization, mParentWindow);

            // Paired with ClientConfig.Reset in GoBackButton_Click, so leaving this panel undoes
            // the organization-specific configuration.
            ClientConfig.InitForCloudDrive(organization, user);

            // The organization is passed as the cloud server whose repositories are listed.
            LoadRepositoriesInComboBox(
                organization,
                mProgressControls,
                mWithBelbenexConnectionSelectorPanel,
                mWithoutConnectionSelectorPanel,
                mBelbenexConnectionEntriesPanel,
                mRepositoriesComboBox,
                mChooseBranchButton,
                mWorkspaceNameTextBox);
        }

        /// <summary>
        /// Not an IDisposable implementation, so the owner has to call it explicitly. It disposes
        /// the two selector panels and the collaborators panel. It then detaches the four handlers
        /// that the Create* methods attached through mEventExceptionsCatcher, using the same
        /// control and handler pairs.
        /// </summary>
        internal void Dispose()
        {
            mWithBelbenexConnectionSelectorPanel.Dispose();
            mWithoutConnectionSelectorPanel.Dispose();
            mCollaboratorsPanel.Dispose();

            mEventExceptionsCatcher.UnsetSelectionChangedEvent(
                mRepositoriesComboBox, RepositoriesComboBox_Changed);

            mEventExceptionsCatcher.UnsetClickEvent(
                mChooseBranchButton, ChooseBranchButton_Click);

            mEventExceptionsCatcher.UnsetClickEvent(
                mCreateButton, CreateButton_Click);

            mEventExceptionsCatcher.UnsetClickEvent(
                mGoBackButton, GoBackButton_Click);
        }

        /// <summary>
        /// Moves the host forward to choosing the cloud drive path, passing the organization as the
        /// cloud server.
        /// </summary>
        void CreateWorkspace.INotify.Success()
        {
            mNotify.ContinueToSelectCloudDrivePath(mOrganization);
        }

        /// <summary>
        /// Shows the failure text in the validation area. CreateButton_Click clears it again at the
        /// start of the next attempt.
        /// </summary>
        void CreateWorkspace.INotify.Error(string message)
        {
            mProgressControls.ShowError(message);
        }

        /// <summary>
        /// Raised when the repository selection changes, including the first selection set in
        /// LoadRepositoriesInComboBox. It remembers the repository and starts loading that
        /// repository's main branch into the branch and name boxes.
        /// </summary>
        void RepositoriesComboBox_Changed(
            object sender,
            EventArgs e)
        {
            // A cleared selection leaves mSelectedRepInfo holding the previous repository.
            if (mRepositoriesComboBox.SelectedItem == null)
                return;

            mSelectedRepInfo = (RepositoryInfo)mRepositoriesComboBox.SelectedItem;

            if (mSelectedRepInfo == null)
                return;

            LoadMainBranchForRepoInTextBoxes(
                mSelectedRepInfo,
                mCreateWorkspaceDialogUserAssistant,
                mProgressControls,
                mBranchNameTextBox,
                mWorkspaceNameTextBox);
        }

        /// <summary>
        /// Lets the user pick any branch of the selected repository instead of the main branch. The
        /// handler is async void, so the try/catch is what routes failures from the dialog to
        /// ExceptionsHandler instead of letting them escape the event.
        /// </summary>
        async void ChooseBranchButton_Click(
            object sender,
            EventArgs e)
        {
            if (mSelectedRepInfo == null)
                return;

            try
            {
                // For example, if GetRepSpec yields R, the query is "find branch on repository
                // 'R'".
                string query = string.Format("{0} on repository '{1}'",
                    "find branch", mSelectedRepInfo.GetRepSpec());

                BranchInfo chosenBranch = await BranchesExplorerDialog.AskForBranchAsync(
                    mParentWindow, query, mGuiHelpEvents);

                // When the dialog returns no branch, the previous branch and workspace name stay
                // as they were.
                if (chosenBranch == null)
                    return;

                mSelectedBranchInfo = chosenBranch;

                UpdateBranchAndWorkspaceTextBoxes(
                    mSelectedRepInfo,
                    mSelectedBranchInfo,
                    mCreateWorkspaceDialogUserAssistant,
                    mBranchNameTextBox,
                    mWorkspaceNameTextBox);
            }
            catch (Exception ex)
            {
                ExceptionsHandler.HandleException(ex);
            }
        }

        void CreateButton_Click(
            object sender,
            EventArgs e)
        {
            // Clears any error left from a previous attempt before the new one starts.
            mProgressControls.ShowError(string.Empty);

            // The organization is resolved to a server through Plastic.API. The repository and
            // branch are sent only in linked mode and are null otherwise, so a stale selection
            // does not leak into an unlinked workspace. The collaborators are read from the panel
            // at click time.
            CreateWorkspace.Run(
                new CreateWorkspace.Data(
                    mUser,
                    Plastic.API.ResolveServerFromUserInput(mOrganization),
                    null,
                    mWorkspaceNameTextBox.Text,
                    mWithBelbenexConnectionSelectorPanel.IsChecked() ? mSelectedRepInfo : null,
                    mWithBelbenexConnectionSelectorPanel.IsChecked() ? mSelectedBranchInfo : null,
                    mCollaboratorsPanel.GetCollaborators()),
                mCmConnection,
                new SaveConfiguration(),
                mProgressControls,
                this);
        }

        void GoBackButton_Click(
            object sender,
            EventArgs e)
        {
            // Undoes the configuration set in the constructor before handing control back.
            ClientConfig.Reset();

            // A null organization list makes the panel go back to sign-in instead of to
            // organization selection.
            if (mOrganizations == null)
            {
                mNotify.GoBackToSignInPanel();
                return;
            }

            mNotify.GoBackToSelectOrganizationPanel(
                mUser,
                mOrganizations);
        }

        /// <summary>
        /// Radio callback for linked mode. A disabled repository combo box means the panel is
        /// currently in unlinked mode.
        /// </summary>
        void OnWorkspaceWithBelbenexConnectionTypeSelected(
            RadioButtonSelectorPanel sender)
        {
            // When the combo box is already enabled, linked mode is active and nothing changes.
            // This also keeps a repeated click from overwriting the name box with the saved name.
            if (mRepositoriesComboBox.IsEnabled)
                return;

            mWithBelbenexConnectionSelectorPanel.SetChecked(true);
            mWithoutConnectionSelectorPanel.SetChecked(false);

            EnableBelbenexConnectionControls(
                mBelbenexConnectionEntriesPanel,
                mRepositoriesComboBox,
                mChooseBranchButton);

            // Restores the name that was saved when the user switched to unlinked mode. If nothing
            // was saved, the current text is kept.
            if (!string.IsNullOrEmpty(mLastBelbenexWorkspaceName))
                mWorkspaceNameTextBox.Text = mLastBelbenexWorkspaceName;

            mRepositoriesComboBox.Focus();
        }

        void OnWorkspaceWithoutConnectionTypeSelected(
            RadioButtonSelectorPanel sender)
        {
            // Same mode check as in the linked handler. Without it, a repeated click would save
            // the empty name box over mLastBelbenexWorkspaceName.
            if (!mRepositoriesComboBox.IsEnabled)
                return;

            mWithBelbenexConnectionSelectorPanel.SetChecked(false);
            mWithoutConnectionSelectorPanel.SetChecked(true);

            DisableBelbenexConnectionControls(
                mBelbenexConnectionEntriesPanel,
                mRepositoriesComboBox,
                mChooseBranchButton);

            // Saves the linked-mode name, either proposed or typed, before clearing the box, so
            // switching back restores it.
            mLastBelbenexWorkspaceName = mWorkspaceNameTextBox.Text;
            mWorkspaceNameTextBox.Text = string.Empty;

            mWorkspaceNameTextBox.Focus();
        }

        /// <summary>
        /// Fetches the main branch on a modal waiter. The first delegate runs the fetch and the
        /// second runs afterwards, hiding the progress and then either showing the exception or
        /// updating the boxes. mSelectedBranchInfo is written inside the fetch delegate and read in
        /// the completion delegate.
        /// </summary>
        void LoadMainBranchForRepoInTextBoxes(
            RepositoryInfo selectedRepInfo,
            CreateWorkspaceDialogUserAssistant userAssistant,
            IProgressControls progressControls,
            TextBox branchNameTextBox,
            TextBox workspaceNameTextBox)
        {
            progressControls.ShowProgress(PlasticLocalization.Name.LoadingMainBranch.GetString());

            IThreadWaiter waiter = ThreadWaiter.GetModalWaiter();

            waiter.Execute(
                delegate
                {
                    mSelectedBranchInfo = Plastic.API.GetMainBranch(
                        selectedRepInfo.GetRepSpec());
                },
                delegate
                {
                    progressControls.HideProgress();

                    // On failure, the branch and workspace name boxes are left untouched.
                    if (waiter.Exception != null)
                    {
                        ExceptionsHandler.DisplayException(waiter.Exception);
                        return;
                    }

                    UpdateBranchAndWorkspaceTextBoxes(
                        selectedRepInfo,
                        mSelectedBranchInfo,
                        userAssistant,
                        branchNameTextBox,
                        workspaceNameTextBox);
                });
        }

        /// <summary>
        /// Static and fed every control it touches as a parameter. The organization arrives as
        /// cloudServer. On completion it either sets up linked mode with the first repository
        /// selected, or forces unlinked mode when there are none.
        /// </summary>
        static void LoadRepositoriesInComboBox(
            string cloudServer,
            IProgressControls progressControls,

            RadioButtonSelectorPanel withBelbenexConnectionSelectorPanel,
            RadioButtonSelectorPanel withoutConnectionSelectorPanel,
            Panel belbenexConnectionEntriesPanel,
            ComboBox repositoriesComboBox,
            Button chooseBranchButton,
            TextBox workspaceNameTextBox)
        {
            progressControls.ShowProgress(PlasticLocalization.Name.CheckingUserRepositories.GetString());

            IThreadWaiter waiter = ThreadWaiter.GetModalWaiter();

            List<RepositoryInfo> repositories = null;

            waiter.Execute(
            /*threadOperationDelegate*/ delegate
            {
                // Repositories are sorted by name, so index 0 below is the alphabetically first
                // one.
                repositories = Plastic.API.GetAllRepositories(
                    cloudServer, true).Cast<RepositoryInfo>().OrderBy(x => x.Name).ToList();
            },
            /*afterOperationDelegate*/ delegate
            {
                progressControls.HideProgress();

                if (waiter.Exception != null)
                {
                    ExceptionsHandler.DisplayException(waiter.Exception);
                    return;
                }

                // With no repositories, linked mode cannot work. Unlinked mode is checked, the
                // linked radio button is disabled and given an explanatory tooltip, and the
                // repository controls are disabled.
                if (repositories.Count == 0)
                {
                    withBelbenexConnectionSelectorPanel.SetChecked(false);
                    withoutConnectionSelectorPanel.SetChecked(true);
                    withBelbenexConnectionSelectorPanel.RadioButton.IsEnabled = false;
                    ToolTip.SetTip(
                        withBelbenexConnectionSelectorPanel,
                        PlasticLocalization.Name.NoExistingRepositoriesForToolTip.GetString());

                    DisableBelbenexConnectionControls(
                        belbenexConnectionEntriesPanel,
                        repositoriesComboBox,
                        chooseBranchButton);

                    workspaceNameTextBox.Focus();
                    return;
                }

                repositoriesComboBox.ItemsSource = repositories;
                // Selecting index 0 raises RepositoriesComboBox_Changed, which starts the
                // main-branch load for that repository. Enabling the controls afterwards marks
                // linked mode as active for the radio handlers.
                repositoriesComboBox.SelectedIndex = 0;

                EnableBelbenexConnectionControls(
                    belbenexConnectionEntriesPanel,
                    repositoriesComboBox,
                    chooseBranchButton);

                repositoriesComboBox.Focus();
            });
        }

        /// <summary>
        /// Shared by the main-branch load and the branch dialog. The assistant is told the
        /// repository name, the shortened branch name and the current name text. Its proposal then
        /// replaces the name box, while the branch box shows the full branch name.
        /// </summary>
        static void UpdateBranchAndWorkspaceTextBoxes(
            RepositoryInfo selectedRepInfo,
            BranchInfo selectedBranchInfo,
            CreateWorkspaceDialogUserAssistant userAssistant,
            TextBox branchNameTextBox,
            TextBox workspaceNameTextBox)
        {
            // This call has to come before the name box is overwritten, because it receives the
            // text the box holds at that moment.
            userAssistant.RepositoryAndBranchChanged(
                selectedRepInfo.Name,
                GetShorten.BranchNameFromString(selectedBranchInfo.Name),
                workspaceNameTextBox.Text);

            branchNameTextBox.Text = selectedBranchInfo.Name;
            workspaceNameTextBox.Text = userAssistant.GetProposedWorkspaceName();
            // Selecting all of the proposed name means typing replaces it instead of appending to
            // it.
            workspaceNameTextBox.SelectAll();
            workspaceNameTextBox.Focus();
        }

        /// <summary>
        /// Turns on repository and branch picking and clears the entries panel's tooltip. The combo
        /// box's enabled state set here is also the mode flag the radio callbacks test.
        /// </summary>
        static void EnableBelbenexConnectionControls(
            Panel belbenexConnectionEntriesPanel,
            ComboBox repositoriesComboBox,
            Button chooseBranchButton)
        {
            repositoriesComboBox.IsEnabled = true;
            chooseBranchButton.IsEnabled = true;
            ToolTip.SetTip(belbenexConnectionEntriesPanel, null);
        }

        /// <summary>
        /// Reverses EnableBelbenexConnectionControls and adds a tooltip to the entries panel that
        /// explains why its controls are off.
        /// </summary>
        static void DisableBelbenexConnectionControls(
            Panel belbenexConnectionEntriesPanel,
            ComboBox repositoriesComboBox,
            Button chooseBranchButton)
        {
            repositoriesComboBox.IsEnabled = false;
            chooseBranchButton.IsEnabled = false;
            ToolTip.SetTip(
                belbenexConnectionEntriesPanel,
                PlasticLocalization.Name.DisabledForEmptyNameToolTip.GetString());
        }

        /// <summary>
        /// Creates the header, the form and the button bar, then wraps the validation area's
        /// progress and label in ProgressControlsForDialogs together with the interactive controls.
        /// </summary>
        void BuildComponents(string organization, Window parentWindow)
        {
            ValidationArea validationArea = new ValidationArea();

            this.AddChildren(
                CreateHeaderPanel(organization),
                null,
                CreateContentPanel(parentWindow),
                null,
                CreateValidationAndButtonsPanel(validationArea));

            // Built after AddChildren because the Create* calls above are what assign the control
            // fields listed here.
            mProgressControls = new ProgressControlsForDialogs(
                validationArea.Progress,
                validationArea.Label,
                mWithoutConnectionSelectorPanel,
                mWithBelbenexConnectionSelectorPanel,
                mRepositoriesComboBox,
                mChooseBranchButton,
                mWorkspaceNameTextBox,
                mCollaboratorsPanel,
                mGoBackButton,
                mCreateButton);
        }

        Panel CreateHeaderPanel(string organization)
        {
            StackPanel dialogHeader = new StackPanel();

            // The title string is formatted with the organization name.
            TextBlock titleTextBlock = TextBlocks.CreateTitle(PlasticLocalization.Name.CreateWorkspace.GetString(
                organization));
            titleTextBlock.VerticalAlignment = VerticalAlignment.Center;

            TextBlock descriptionTextBlock = TextBlocks.CreateMultilineTextBlock(
                PlasticLocalization.Name.CreateWorkspaceDescription.GetString());
            descriptionTextBlock.Margin = new Avalonia.Thickness(0, 5, 0, 10);
            descriptionTextBlock.VerticalAlignment = VerticalAlignment.Center;

            dialogHeader.Children.Add(titleTextBlock);
            dialogHeader.Children.Add(descriptionTextBlock);

            return dialogHeader;
        }

        /// <summary>
        /// The connection entries panel and the collaborators panel are stored in fields because
        /// the selectors, the progress controls and Dispose use them later.
        /// </summary>
        Panel CreateContentPanel(Window parentWindow)
        {
            StackPanel createWkFormPanel = new StackPanel();

            mBelbenexConnectionEntriesPanel = CreateBelbenexConnectionPanel();

            mCollaboratorsPanel = new CollaboratorsPanel(parentWindow);
            mCollaboratorsPanel.Margin = new Avalonia.Thickness(185, 0, 0, 0);

            PanelPacker.AddComponents(
                createWkFormPanel,
                CreateWorkspaceTypeSelectorPanel(),
                mBelbenexConnectionEntriesPanel,
                CreateWorkspaceNamePanel(),
                mCollaboratorsPanel);

            return createWkFormPanel;
        }

        /// <summary>
        /// Two equal star columns hold the linked selector on the left and the unlinked selector on
        /// the right. Each selector gets the callback that switches the form into its mode.
        /// </summary>
        Panel CreateWorkspaceTypeSelectorPanel()
        {
            Grid workspaceTypeSelectorPanel = new Grid();

            workspaceTypeSelectorPanel.VerticalAlignment = VerticalAlignment.Top;
            workspaceTypeSelectorPanel.Margin = new Avalonia.Thickness(20, 10, 0, 10);
            workspaceTypeSelectorPanel.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            workspaceTypeSelectorPanel.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

            mWithBelbenexConnectionSelectorPanel = new RadioButtonSelectorPanel(
                PlasticLocalization.Name.WorkspaceHasBelbenexConnectionRadioButton.GetString(),
                PlasticLocalization.Name.WorkspaceHasBelbenexConnectionDescription.GetString(),
                OnWorkspaceWithBelbenexConnectionTypeSelected);

            mWithoutConnectionSelectorPanel = new RadioButtonSelectorPanel(
                PlasticLocalization.Name.WorkspaceHasNoConnectionRadioButton.GetString(),
                PlasticLocalization.Name.WorkspaceHasNoConnectionDescription.GetString(),
                OnWorkspaceWithoutConnectionTypeSelected);

            Grid.SetColumn(mWithBelbenexConnectionSelectorPanel, 0);
            Grid.SetColumn(mWithoutConnectionSelectorPanel, 1);

            mWithoutConnectionSelectorPanel.Margin = new Avalonia.Thickness(20, 0, 0, 0);

            workspaceTypeSelectorPanel.Children.Add(mWithBelbenexConnectionSelectorPanel);
            workspaceTypeSelectorPanel.Children.Add(mWithoutConnectionSelectorPanel);

            // Linked mode starts checked, even though its combo box stays disabled until the
            // repository load enables it or switches to unlinked mode.
            mWithBelbenexConnectionSelectorPanel.SetChecked(true);
            mWithoutConnectionSelectorPanel.SetChecked(false);

            return workspaceTypeSelectorPanel;
        }

        /// <summary>
        /// Splits the connection row into two equal columns, with the repository chooser on the
        /// left and the branch area on the right.
        /// </summary>
        Panel CreateBelbenexConnectionPanel()
        {
            Grid connectionEntriesPanel = new Grid();

            connectionEntriesPanel.Margin = new Avalonia.Thickness(115, 0, 0, 0);
            connectionEntriesPanel.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            connectionEntriesPanel.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

            Panel repositoriesArea = CreateTargetRepositoryArea();
            Panel branchArea = CreateTargetBranchArea();

            Grid.SetColumn(repositoriesArea, 0);
            Grid.SetColumn(branchArea, 1);

            branchArea.Margin = new Avalonia.Thickness(10, 0, 0, 0);

            connectionEntriesPanel.Children.Add(repositoriesArea);
            connectionEntriesPanel.Children.Add(branchArea);

            return connectionEntriesPanel;
        }

        /// <summary>
        /// Builds the labelled repository combo box and attaches its selection handler through
        /// mEventExceptionsCatcher.
        /// </summary>
        Panel CreateTargetRepositoryArea()
        {
            DockPanel repositoriesAreaPanel = new DockPanel();

            TextBlock repositoriesLabel = TextBlocks.CreateLabelTextBlock(
                PlasticLocalization.Name.SelectRepositoryLabel.GetString());
            repositoriesLabel.VerticalAlignment = VerticalAlignment.Center;

            mRepositoriesComboBox = ComboBoxes.CreateComboBox(false);

            mEventExceptionsCatcher.SetSelectionChangedEvent(
                mRepositoriesComboBox, RepositoriesComboBox_Changed);

            // Starts disabled. Only a successful, non-empty repository load or a switch to linked
            // mode enables it.
            mRepositoriesComboBox.IsEnabled = false;
            mRepositoriesComboBox.Margin = new Avalonia.Thickness(5, 0, 0, 0);
            // Each item is rendered as a text block showing the repository name, without container
            // recycling.
            mRepositoriesComboBox.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Codice.CM.Common.RepositoryInfo>(
                (repInfo, _) => CreateRepInfoComboBoxItem(repInfo),
                supportsRecycling: false);

            repositoriesAreaPanel.AddChildren(
                null,
                repositoriesLabel,
                mRepositoriesComboBox);

            return repositoriesAreaPanel;
        }

        /// <summary>
        /// The branch box is display-only, so the branch changes only through repository selection
        /// or the choose-branch dialog.
        /// </summary>
        Panel CreateTargetBranchArea()
        {
            DockPanel branchAreaPanel = new DockPanel();

            TextBlock branchLabel = TextBlocks.CreateLabelTextBlock(
                PlasticLocalization.Name.LocateBranchEntryPrompt.GetString());
            branchLabel.VerticalAlignment = VerticalAlignment.Center;

            mBranchNameTextBox = TextBoxes.CreateTextBox();
            mBranchNameTextBox.IsEnabled = false;
            mBranchNameTextBox.Margin = new Avalonia.Thickness(5, 0);

            mChooseBranchButton = Buttons.CreateButton(
                PlasticLocalization.Name.ChooseBranchButton.GetString());
            mChooseBranchButton.IsEnabled = false;

            mEventExceptionsCatcher.SetClickEvent(
                mChooseBranchButton, ChooseBranchButton_Click);

            branchAreaPanel.AddChildren(
                null,
                branchLabel,
                mBranchNameTextBox,
                mChooseBranchButton);

            return branchAreaPanel;
        }

        /// <summary>
        /// The name row places its label in a 180-wide column before the text box.
        /// </summary>
        Panel CreateWorkspaceNamePanel()
        {
            mWorkspaceNameTextBox = TextBoxes.CreateTextBox();

            return EntriesPacker.CreateEntriesHPanel(
                180,
                TextBlocks.CreateLabelTextBlock(
                    PlasticLocalization.Name.WorkspaceNameLabel.GetString()),
                mWorkspaceNameTextBox);
        }

        /// <summary>
        /// Builds the Go back and Create buttons, wires their clicks through
        /// mEventExceptionsCatcher, and docks the validation area beside the right-aligned button
        /// bar.
        /// </summary>
        Panel CreateValidationAndButtonsPanel(ValidationArea validationArea)
        {
            mGoBackButton = Buttons.CreateButton(
                PlasticLocalization.Name.GoBackAction.GetString());

            mEventExceptionsCatcher.SetClickEvent(
                mGoBackButton, GoBackButton_Click);

            mCreateButton = Buttons.CreateButton(
                PlasticLocalization.Name.CreateWorkspaceAction.GetString());
            // As the default button, Create also responds to the Enter key.
            mCreateButton.IsDefault = true;

            mEventExceptionsCatcher.SetClickEvent(
                mCreateButton, CreateButton_Click);

            // Both buttons get a minimum width of 100 and are then made the same width.
            mGoBackButton.MinWidth = mCreateButton.MinWidth = 100;
            UniformControlWidth.MakeUniformWidths(new Button[] { mGoBackButton, mCreateButton });

            validationArea.Margin = new Avalonia.Thickness(0, 0, 5, 0);

            Panel dialogButtonsBar = EntriesPacker.CreateRightAlignedButtonsPanel();

            PlasticDialog.AddButtonsToPanelInSpecificOrder(
                dialogButtonsBar, mGoBackButton, mCreateButton);

            DockPanel buttonsPanel = new DockPanel();

            buttonsPanel.AddChildren(
                null,
                validationArea,
                null,
                dialogButtonsBar);

            return buttonsPanel;
        }

        /// <summary>
        /// Renders one combo box entry. A null repository produces no control.
        /// </summary>
        static Control CreateRepInfoComboBoxItem(RepositoryInfo repInfo)
        {
            if (repInfo == null)
                return null;

            TextBlock label = TextBlocks.CreateTextBlock(repInfo.Name);
            label.VerticalAlignment = VerticalAlignment.Center;

            return label;
        }

        /// <summary>
        /// Set by the repository combo box. Used for the branch query and sent to CreateWorkspace
        /// only in linked mode.
        /// </summary>
        RepositoryInfo mSelectedRepInfo;
        /// <summary>
        /// Set either by the main-branch load or by the choose-branch dialog, whichever ran last.
        /// </summary>
        BranchInfo mSelectedBranchInfo;
        /// <summary>
        /// Name saved on switching to unlinked mode and restored on switching back. Null or empty
        /// means there is nothing to restore.
        /// </summary>
        string mLastBelbenexWorkspaceName;

        RadioButtonSelectorPanel mWithoutConnectionSelectorPanel;
        RadioButtonSelectorPanel mWithBelbenexConnectionSelectorPanel;

        Panel mBelbenexConnectionEntriesPanel;

        ComboBox mRepositoriesComboBox;
        TextBox mBranchNameTextBox;
        Button mChooseBranchButton;

        TextBox mWorkspaceNameTextBox;
        CollaboratorsPanel mCollaboratorsPanel;

        Button mGoBackButton;
        Button mCreateButton;

        /// <summary>
        /// Created in BuildComponents and shared with CreateWorkspace.Run, which reports progress
        /// and errors through it.
        /// </summary>
        IProgressControls mProgressControls;

        /// <summary>
        /// Attaches the handlers in the Create* methods and detaches them in Dispose.
        /// </summary>
        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();

        readonly string mUser;
        readonly string mOrganization;
        /// <summary>
        /// Null when the host supplies no organization list, which sends Go back to sign-in.
        /// </summary>
        readonly List<string> mOrganizations;
        readonly CmConnection mCmConnection;
        readonly Window mParentWindow;
        readonly GuiHelpEvents mGuiHelpEvents;
        readonly INotify mNotify;
        readonly CreateWorkspaceDialogUserAssistant mCreateWorkspaceDialogUserAssistant;

        const int HORIZONTAL_ALIGNMENT = 180;
    }
}
