/*
 * A step panel for creating a workspace in an organization. It holds a project combo (only for
 * Unity organizations), a workspace name box, a collaborators panel, and a validation area with Go
 * back and Create buttons. The constructor builds the controls, initializes the client
 * configuration for cloud drive, then starts loading projects. Their arrival fills the combo;
 * choosing a project, or the arrival itself when there is no combo, refreshes the collaborators
 * and asks for a workspace name suggestion. Create hands all inputs to CreateWorkspace.Run, whose
 * outcome either shows an error or moves the owner on; Go back resets the configuration and
 * returns through the owner's INotify.
 */
using System;
using System.Collections.Generic;

using AppUiFramework;
using AppUiFramework.Controls;
using AppUiFramework.Exceptions;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;

using PlasticAvalonia.Ui;

using VcsTray.CloudDrive.Welcome.Operations;

using PlasticGui;
using PlasticGui.CloudDrive.Workspaces;

using Codice.Client.Common;
using Codice.CM.Common;

using ControlBuilder = AppUiFramework.ControlBuilder;

namespace VcsTray.CloudDrive.Welcome
{
    /// <summary>
    /// The panel implements the operations' callback interfaces, so loading projects, suggesting a
    /// name and creating the workspace all report back into it.
    /// </summary>
    internal class CreateNonConnectedWorkspacePanel :
        DockPanel,
        CreateWorkspace.INotify,
        FillOrganizationsAndProjects.INotify,
        FillCreateWorkspaceView.ICreateWorkspaceView
    {
        internal CreateNonConnectedWorkspacePanel(
            string user,
            string organization,
            List<string> organizations,
            CmConnection cmConnection,
            Window parentWindow,
            INotify notify)
        {
            mUser = user;
            mOrganization = organization;
            mOrganizations = organizations;
            mCmConnection = cmConnection;
            mParentWindow = parentWindow;
            mNotify = notify;

            // BuildComponents must run before LoadProjects, because the callbacks use the progress
            // controls, combo and text box it creates.
            BuildComponents(organization, mParentWindow);

            // This initialization is undone by ClientConfig.Reset when the user goes back.
            ClientConfig.InitForCloudDrive(organization, user);

            FillOrganizationsAndProjects.LoadProjects(
                organization, Plastic.API, mProgressControls, this);
        }

        internal void Dispose()
        {
            mCollaboratorsPanel.Dispose();

            // The combo exists only for Unity organizations, so its handler is unset only when it
            // was created.
            if (mProjectsComboBox != null)
            {
                mEventExceptionsCatcher.UnsetSelectionChangedEvent(
                    mProjectsComboBox, ProjectsComboBox_Changed);
            }

            mEventExceptionsCatcher.UnsetClickEvent(
                mCreateButton, CreateButton_Click);

            mEventExceptionsCatcher.UnsetClickEvent(
                mGoBackButton, GoBackButton_Click);
        }

        /// <summary>
        /// On success the owner is told to continue to choosing the cloud drive path for this
        /// organization.
        /// </summary>
        void CreateWorkspace.INotify.Success()
        {
            mNotify.ContinueToSelectCloudDrivePath(mOrganization);
        }

        void CreateWorkspace.INotify.Error(string message)
        {
            // Errors from the create operation are shown in the validation area.
            mProgressControls.ShowError(message);
        }

        /// <summary>
        /// The organization list was already supplied by the constructor, so nothing is needed
        /// here.
        /// </summary>
        void FillOrganizationsAndProjects.INotify.OrganizationsRetrieved(List<string> organizations)
        {
        }

        void FillOrganizationsAndProjects.INotify.ProjectsRetrieved(List<string> projects)
        {
            // Without a combo there is no project to pick, so the collaborators panel is refreshed
            // with an empty project and the name suggestion is requested right away.
            if (mProjectsComboBox == null)
            {
                OnProjectSelected();
                return;
            }

            mProjectsComboBox.ItemsSource = projects;

            // Selecting the first project raises the combo's change handler, which refreshes
            // collaborators and the name. An empty list sets -1 so no stale selection remains.
            if (projects.Count > 0)
                mProjectsComboBox.SelectedIndex = 0;
            else
                mProjectsComboBox.SelectedIndex = -1;
        }

        /// <summary>
        /// The suggestion is selected and focused so typing replaces it.
        /// </summary>
        void FillCreateWorkspaceView.ICreateWorkspaceView.WorkspaceNameRetrieved(
            string workspaceName)
        {
            mWorkspaceNameTextBox.Text = workspaceName;
            mWorkspaceNameTextBox.SelectAll();
            mWorkspaceNameTextBox.Focus();
        }

        void ProjectsComboBox_Changed(object sender, EventArgs e)
        {
            OnProjectSelected();
        }

        void OnProjectSelected()
        {
            // A missing combo or no selection refreshes with an empty project name.
            mCollaboratorsPanel.Refresh(
                mOrganization,
                (string)mProjectsComboBox?.SelectedItem ?? string.Empty);

            // The suggestion arrives later through WorkspaceNameRetrieved.
            FillCreateWorkspaceView.LoadWorkspaceName(
                mOrganization,
                mWorkspaceNameTextBox.Text,
                Plastic.API,
                mProgressControls,
                this);
        }

        void CreateButton_Click(object sender, EventArgs e)
        {
            // Clears any message left by an earlier attempt before starting a new one.
            mProgressControls.ShowError(string.Empty);

            // The project is null when there is no combo or nothing is selected. The server is
            // resolved from the organization, and the collaborators come from the rows currently
            // listed.
            CreateWorkspace.Run(
                new CreateWorkspace.Data(
                    mUser,
                    Plastic.API.ResolveServerFromUserInput(mOrganization),
                    (string)mProjectsComboBox?.SelectedItem,
                    mWorkspaceNameTextBox.Text,
                    null,
                    null,
                    mCollaboratorsPanel.GetCollaborators()),
                mCmConnection,
                new SaveConfiguration(),
                mProgressControls,
                this);
        }

        void GoBackButton_Click(object sender, EventArgs e)
        {
            ClientConfig.Reset();

            // When no organization list was supplied, the owner returns to sign-in, because the
            // organization picker needs that list.
            if (mOrganizations == null)
            {
                mNotify.GoBackToSignInPanel();
                return;
            }

            mNotify.GoBackToSelectOrganizationPanel(
                mUser, mOrganizations, mOrganization);
        }

        void BuildComponents(string organization, Window parentWindow)
        {
            ValidationArea validationArea = new ValidationArea();

            this.AddChildren(
                CreateHeaderPanel(organization),
                null,
                CreateContentPanel(parentWindow),
                null,
                CreateValidationAndButtonsPanel(validationArea));

            // Created last because it receives the controls built above; mProjectsComboBox is null
            // here for non-Unity organizations.
            mProgressControls = new ProgressControlsForDialogs(
                validationArea.Progress, validationArea.Label,
                mProjectsComboBox,
                mWorkspaceNameTextBox,
                mCollaboratorsPanel,
                mGoBackButton,
                mCreateButton);
        }

        Panel CreateHeaderPanel(string organization)
        {
            StackPanel result = new StackPanel();

            var newWorkspaceTitle = ControlBuilder.TextBlocks.CreateTitle(
                PlasticLocalization.GetString(
                    PlasticLocalization.Name.NewWorkspaceOnOrganization, organization));
            newWorkspaceTitle.VerticalAlignment = VerticalAlignment.Center;
            newWorkspaceTitle.Margin = new Thickness(0, 5, 0, 10);

            result.Children.Add(newWorkspaceTitle);
            return result;
        }

        Panel CreateContentPanel(Window parentWindow)
        {
            var result = new StackPanel();

            mCollaboratorsPanel = new CollaboratorsPanel(parentWindow);
            // The left margin is the label column width plus 5, matching the combo's left margin
            // so the panel lines up with the inputs.
            mCollaboratorsPanel.Margin = new Thickness(
                CREATE_WORKSPACE_HORIZONTAL_ALIGNMENT + 5, 0, 0, 0);

            PanelPacker.AddComponents(
                result,
                CreateProjectPanel(),
                CreateWorkspaceNamePanel(),
                mCollaboratorsPanel);

            return result;
        }

        Panel CreateProjectPanel()
        {
            DockPanel container = new DockPanel();

            // For other organizations an empty container is returned and mProjectsComboBox stays
            // null, which the null checks elsewhere rely on.
            if (!CloudServer.IsUnityOrganization(mOrganization))
                return container;

            mProjectsComboBox = ControlBuilder.ComboBoxes.CreateComboBox(false);
            mEventExceptionsCatcher.SetSelectionChangedEvent(
                mProjectsComboBox, ProjectsComboBox_Changed);
            mProjectsComboBox.Margin = new Thickness(5, 0, 0, 0);

            return EntriesPacker.CreateEntriesHPanel(
                CREATE_WORKSPACE_HORIZONTAL_ALIGNMENT,
                ControlBuilder.TextBlocks.CreateLabelTextBlock(
                    PlasticLocalization.GetString(PlasticLocalization.Name.ProjectLabel)),
                mProjectsComboBox);
        }

        Panel CreateWorkspaceNamePanel()
        {
            mWorkspaceNameTextBox = ControlBuilder.TextBoxes.CreateTextBox();

            return EntriesPacker.CreateEntriesHPanel(
                CREATE_WORKSPACE_HORIZONTAL_ALIGNMENT,
                ControlBuilder.TextBlocks.CreateLabelTextBlock(
                    PlasticLocalization.GetString(PlasticLocalization.Name.WorkspaceName)),
                mWorkspaceNameTextBox);
        }

        Panel CreateValidationAndButtonsPanel(ValidationArea validationArea)
        {
            mGoBackButton = ControlBuilder.Buttons.CreateButton(
                PlasticLocalization.GetString(PlasticLocalization.Name.GoBackButton));

            mEventExceptionsCatcher.SetClickEvent(mGoBackButton, GoBackButton_Click);

            mCreateButton = ControlBuilder.Buttons.CreateButton(
                PlasticLocalization.GetString(PlasticLocalization.Name.DialogCreateButton));
            // Makes Create the default button of the dialog.
            mCreateButton.IsDefault = true;

            mEventExceptionsCatcher.SetClickEvent(mCreateButton, CreateButton_Click);

            // Both buttons start at 100 minimum width and are then made the same width.
            mGoBackButton.MinWidth = mCreateButton.MinWidth = 100;
            UniformControlWidth.MakeUniformWidths(mGoBackButton, mCreateButton);

            validationArea.Margin = new Thickness(0, 0, 5, 0);

            Panel buttonsPanel = EntriesPacker.CreateRightAlignedButtonsPanel();
            PlasticDialog.AddButtonsToPanelInSpecificOrder(
                buttonsPanel, mGoBackButton, mCreateButton);

            DockPanel container = new DockPanel();
            container.AddChildren(
                null, validationArea, null, buttonsPanel, null);

            return container;
        }

        /// <summary>
        /// Implemented by the owner that switches between the sign-in, organization, workspace and
        /// path steps.
        /// </summary>
        internal interface INotify
        {
            void GoBackToSignInPanel();

            void GoBackToSelectOrganizationPanel(
                string user,
                List<string> organizations,
                string selectedOrganization);

            void ContinueToSelectCloudDrivePath(string organization);
        }

        ComboBox mProjectsComboBox;
        TextBox mWorkspaceNameTextBox;
        CollaboratorsPanel mCollaboratorsPanel;

        Button mGoBackButton;
        Button mCreateButton;
        IProgressControls mProgressControls;

        /// <summary>
        /// Width given to the label column of each entry row; it also sets the collaborators
        /// panel's left offset.
        /// </summary>
        const int CREATE_WORKSPACE_HORIZONTAL_ALIGNMENT = 180;

        readonly string mUser;
        readonly string mOrganization;
        readonly List<string> mOrganizations;
        readonly CmConnection mCmConnection;
        readonly Window mParentWindow;
        readonly INotify mNotify;

        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();
    }
}
