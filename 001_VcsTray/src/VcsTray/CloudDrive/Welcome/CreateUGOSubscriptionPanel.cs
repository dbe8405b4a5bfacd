/*
 * Drives a form for creating a cloud organization subscription. The constructor builds the
 * controls and then starts FillCreateUGOSubscriptionPanel, whose callbacks fill the organization
 * list, the proposed organization name and the datacenter list. Each edit of the name goes through
 * mRunner to IsValidOrganization, and results for a name that no longer matches the text box are
 * dropped. The Create button gathers the current selections and runs CreateUGOSubscription; on
 * success the owner's INotify receives the user and the organization. mUnityJWTToken and
 * mLastProposedOrganizationName carry state between callbacks, and Dispose unhooks every handler
 * that the Create*Panel methods attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

using AppUiFramework;
using AppUiFramework.Controls;
using AppUiFramework.Exceptions;
using AppUiFramework.Theme;

using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi;
using Codice.Client.Common.WebApi.Responses;

using PlasticAvalonia.Ui;
using PlasticGui;

using VcsTray.CloudDrive.Welcome.Operations;

namespace VcsTray.CloudDrive.Welcome
{
    /// <summary>
    /// Acts as the notification target for all five background operations, so each operation
    /// reports straight back into this panel through the explicit interface implementations below.
    /// </summary>
    internal class CreateUGOSubscriptionPanel : DockPanel,
        FillCreateUGOSubscriptionPanel.INotify,
        GetUnityOrganizations.INotify,
        GetDatacenters.INotify,
        IsValidOrganization.INotify,
        CreateUGOSubscription.INotify
    {
        /// <summary>
        /// Implemented by the owner to leave this panel, either back to sign-in or forward once the
        /// subscription exists.
        /// </summary>
        internal interface INotify
        {
            void GoBackToSignInPanel();
            void ContinueToCreateWorkspace(string user, string organization);
        }

        /// <summary>
        /// The order matters here: BuildComponents must create the controls and mProgressControls
        /// before FillCreateUGOSubscriptionPanel.Run receives them and can call back into this
        /// panel. mRunner is assigned last, after the text handler is already hooked, which is why
        /// OrganizationName_Changed checks it for null.
        /// </summary>
        internal CreateUGOSubscriptionPanel(
            string user,
            string accessToken,
            string authAccessToken,
            IPlasticWebRestApi plasticWebRestApi,
            IUnityServicesRestApi unityServicesRestApi,
            INotify notify)
        {
            mPlasticWebRestApi = plasticWebRestApi;
            mUnityServicesRestApi = unityServicesRestApi;

            mUser = user;
            mAccessToken = accessToken;
            mAuthAccessToken = authAccessToken;

            mNotify = notify;

            BuildComponents();

            FillCreateUGOSubscriptionPanel.Run(
                mUser, mAccessToken, mAuthAccessToken,
                mPlasticWebRestApi, mUnityServicesRestApi,
                mProgressControls, this);

            // OrganizationName_Changed calls Run on this runner for each text change, and the
            // runner is what eventually invokes DelayedOrganizationName_Changed to validate the
            // name.
            mRunner = new DelayedActionRunner(
                250, 150,
                DelayedOrganizationName_Changed);
        }

        /// <summary>
        /// Each Unset call mirrors a Set call made on the same catcher in
        /// CreateUnityOrganizationPanel, CreateOrganizationNamePanel, CreateDatacenterPanel or
        /// CreateValidationAndButtonsPanel. Any handler added there needs a matching line here.
        /// </summary>
        internal void Dispose()
        {
            mEventExceptionsCatcher.UnsetSelectionChangedEvent(
                mUnityOrganizationComboBox,
                UnityOrganizationComboBox_Changed);

            mEventExceptionsCatcher.UnsetClickEvent(
                mGetUnityOrganizationsRetryButton,
                GetUnityOrganizationsRetryButton_Click);

            mEventExceptionsCatcher.UnsetObservableTextProperty(
                mOrganizationNameTextBox,
                OrganizationName_Changed);

            mEventExceptionsCatcher.UnsetSelectionChangedEvent(
                mDatacenterComboBox,
                DatacenterComboBox_Changed);

            mEventExceptionsCatcher.UnsetClickEvent(
                mGetDatacentersRetryButton,
                GetDatacentersRetryButton_Click);

            mEventExceptionsCatcher.UnsetClickEvent(
                mCreateButton,
                CreateButton_Click);

            mEventExceptionsCatcher.UnsetClickEvent(
                mGoBackButton,
                GoBackButton_Click);
        }

        /// <summary>
        /// The token is kept because CreateButton_Click sends it with the subscription data.
        /// Setting the combo's SelectedIndex can fire UnityOrganizationComboBox_Changed, which may
        /// propose the selected organization's name, but the proposed name below then overwrites
        /// it.
        /// </summary>
        void FillCreateUGOSubscriptionPanel.INotify.Success(
            string unityJWTToken,
            List<UnityOrganizationsResponse.Organization> unityOrganizations,
            string proposedOrganizationName,
            List<AvailableRegion> datacenters,
            int defaultDatacenter)
        {
            mUnityJWTToken = unityJWTToken;

            UpdateUnityOrganizations(
                mUnityOrganizationComboBox,
                unityOrganizations);

            // Recorded before the text is set, so that IsOrganizationNameEditedByUser treats this
            // text as proposed rather than typed, and later organization changes can still replace
            // it.
            mLastProposedOrganizationName = proposedOrganizationName;
            mOrganizationNameTextBox.Text = proposedOrganizationName;

            UpdateDatacenters(
                mDatacenterComboBox,
                mDatacenterExplanation,
                datacenters,
                defaultDatacenter);

            mOrganizationNameTextBox.Focus();
        }

        /// <summary>
        /// A failed initial load goes to the shared validation area, not to a field's own label,
        /// because it covers every field.
        /// </summary>
        void FillCreateUGOSubscriptionPanel.INotify.Error(string message)
        {
            mProgressControls.ShowError(message);
        }

        /// <summary>
        /// Reached only from the organizations Retry button. It replaces both the token and the
        /// list and leaves the name field to the combo's change handler.
        /// </summary>
        void GetUnityOrganizations.INotify.Success(
            string unityJWTToken,
            List<UnityOrganizationsResponse.Organization> unityOrganizations)
        {
            mUnityJWTToken = unityJWTToken;

            UpdateUnityOrganizations(
                mUnityOrganizationComboBox,
                unityOrganizations);
        }

        /// <summary>
        /// Field-level failure: the message sits under the combo and the Retry button appears;
        /// GetUnityOrganizationsRetryButton_Click hides it again before retrying.
        /// </summary>
        void GetUnityOrganizations.INotify.Error(string message)
        {
            mUnityOrganizationNotificationLabel.Text = message;
            mGetUnityOrganizationsRetryButton.IsVisible = true;
        }

        void GetDatacenters.INotify.Success(
            List<AvailableRegion> datacenters,
            int defaultDatacenter)
        {
            UpdateDatacenters(
                mDatacenterComboBox,
                mDatacenterExplanation,
                datacenters,
                defaultDatacenter);
        }

        void GetDatacenters.INotify.Error(string message)
        {
            mDatacenterNotificationLabel.Text = message;
            mGetDatacentersRetryButton.IsVisible = true;
        }

        /// <summary>
        /// Drops stale results: if "acme" was checked but the box now holds "acme2", this answer no
        /// longer applies and the label is left alone.
        /// </summary>
        void IsValidOrganization.INotify.OrganizationAvailable(string organizationName)
        {
            if (organizationName != mOrganizationNameTextBox.Text)
                return;

            mOrganizationNotificationLabel.Text =
                PlasticLocalization.GetString(
                    PlasticLocalization.Name.GridCellValueIsValid);

            mOrganizationNotificationLabel.Foreground =
                ThemeBrushes.GetBrush(ThemeBrushes.Name.SuccessForeground);
        }

        /// <summary>
        /// Same stale-result guard as OrganizationAvailable, but with the error color, since a name
        /// the user can see is taken.
        /// </summary>
        void IsValidOrganization.INotify.OrganizationUnavailable(string organizationName)
        {
            if (organizationName != mOrganizationNameTextBox.Text)
                return;

            mOrganizationNotificationLabel.Text =
                PlasticLocalization.GetString(
                    PlasticLocalization.Name.OrganizationUnavailable);

            mOrganizationNotificationLabel.Foreground =
                ThemeBrushes.GetBrush(ThemeBrushes.Name.ErrorForeground);
        }

        /// <summary>
        /// Unlike the other IsValidOrganization callbacks, this one receives no name, so it is
        /// applied whatever the text box holds now.
        /// </summary>
        void IsValidOrganization.INotify.ValidationFailed(string validationResult)
        {
            mOrganizationNotificationLabel.Text = validationResult;
            mOrganizationNotificationLabel.Foreground =
                ThemeBrushes.GetBrush(ThemeBrushes.Name.ErrorForeground);
        }

        /// <summary>
        /// Guarded by name like the availability callbacks, so an error for an outdated name is
        /// discarded.
        /// </summary>
        void IsValidOrganization.INotify.Error(string organizationName, string message)
        {
            if (organizationName != mOrganizationNameTextBox.Text)
                return;

            mOrganizationNotificationLabel.Text = message;
            mOrganizationNotificationLabel.Foreground =
                ThemeBrushes.GetBrush(ThemeBrushes.Name.ErrorForeground);
        }

        /// <summary>
        /// The organization reported by the operation is forwarded, paired with the user this panel
        /// was built for.
        /// </summary>
        void CreateUGOSubscription.INotify.Success(string organization)
        {
            mNotify.ContinueToCreateWorkspace(mUser, organization);
        }

        /// <summary>
        /// Every non-null error goes to its own field's label, so several fields can show errors at
        /// once; CreateButton_Click cleared all of them first. Only the organization label needs
        /// its color reset, because the availability check may have turned it to the success color.
        /// </summary>
        void CreateUGOSubscription.INotify.ValidationFailed(
            CreateUGOSubscription.ValidationResult validationResult)
        {
            if (validationResult.UnityOrganizationError != null)
            {
                mUnityOrganizationNotificationLabel.Text =
                    validationResult.UnityOrganizationError;
            }

            if (validationResult.OrganizationError != null)
            {
                mOrganizationNotificationLabel.Text =
                    validationResult.OrganizationError;

                mOrganizationNotificationLabel.Foreground =
                    ThemeBrushes.GetBrush(ThemeBrushes.Name.ErrorForeground);
            }

            if (validationResult.DatacenterError != null)
            {
                mDatacenterNotificationLabel.Text =
                    validationResult.DatacenterError;
            }
        }

        /// <summary>
        /// Raised by the create operation itself, so no stale-name check is needed: the panel's
        /// current input is what was just submitted.
        /// </summary>
        void CreateUGOSubscription.INotify.OrganizationUnavailable()
        {
            mOrganizationNotificationLabel.Text =
                PlasticLocalization.GetString(
                    PlasticLocalization.Name.OrganizationUnavailable);

            mOrganizationNotificationLabel.Foreground =
                ThemeBrushes.GetBrush(ThemeBrushes.Name.ErrorForeground);
        }

        void CreateUGOSubscription.INotify.Error(string message)
        {
            mProgressControls.ShowError(message);
        }

        /// <summary>
        /// Labels are cleared before the run so that only the errors from this attempt remain. A
        /// combo with no selection, for example after a failed list load, gives null through the ?.
        /// casts, and those nulls go into the data unchanged, as does mUnityJWTToken if no token
        /// has arrived yet.
        /// </summary>
        void CreateButton_Click(object sender, EventArgs e)
        {
            CleanNotificationLabels();

            CreateUGOSubscription.Run(
                mPlasticWebRestApi, mUnityServicesRestApi,
                new CreateUGOSubscription.Data(
                    mUser,
                    mAccessToken,
                    mUnityJWTToken,
                    ((UnityOrganizationsResponse.Organization)
                        mUnityOrganizationComboBox.SelectedItem)?
                            .GenesisId,
                    mOrganizationNameTextBox.Text,
                    ((AvailableRegion)
                        mDatacenterComboBox.SelectedItem)?.Name),
                mProgressControls, this);
        }

        /// <summary>
        /// Goes back without cancelling anything; leaving the panel is left to the owner.
        /// </summary>
        void GoBackButton_Click(object sender, EventArgs e)
        {
            mNotify.GoBackToSignInPanel();
        }

        /// <summary>
        /// The name is replaced only while it is empty or still the last proposed one. With "acme"
        /// proposed and untouched, choosing an organization named "Beta Studio" sets the box to
        /// "Beta Studio" and records it as proposed; if the user typed "myorg", the box stays
        /// unchanged.
        /// </summary>
        void UnityOrganizationComboBox_Changed(object sender, EventArgs e)
        {
            mUnityOrganizationNotificationLabel.Text = string.Empty;

            if (IsOrganizationNameEditedByUser(
                    mOrganizationNameTextBox,
                    mLastProposedOrganizationName))
                return;

            string organizationName =
                (
                    (UnityOrganizationsResponse.Organization)
                        mUnityOrganizationComboBox.SelectedItem)?
                            .Name;

            mLastProposedOrganizationName = organizationName;
            mOrganizationNameTextBox.Text = organizationName;
        }

        /// <summary>
        /// Both null checks matter during construction: the text handler is hooked before
        /// mOrganizationNotificationLabel is created and well before mRunner is assigned.
        /// </summary>
        void OrganizationName_Changed(string text)
        {
            if (mOrganizationNotificationLabel != null)
                mOrganizationNotificationLabel.Text = string.Empty;

            if (mRunner != null)
                mRunner.Run();
        }

        /// <summary>
        /// A new selection clears any datacenter error left from a failed fetch or a failed create.
        /// </summary>
        void DatacenterComboBox_Changed(object sender, EventArgs e)
        {
            mDatacenterNotificationLabel.Text = string.Empty;
        }

        /// <summary>
        /// Reads the text box when the runner fires, not when the edit happened, so only the
        /// current name is sent; older replies are filtered out by the name guards in the
        /// IsValidOrganization callbacks.
        /// </summary>
        void DelayedOrganizationName_Changed()
        {
            IsValidOrganization.Run(
                mOrganizationNameTextBox.Text,
                mUser, mAccessToken, mPlasticWebRestApi,
                this);
        }

        /// <summary>
        /// Clears the old message and hides the button before the new attempt, so a second failure
        /// shows it again through GetUnityOrganizations.INotify.Error.
        /// </summary>
        void GetUnityOrganizationsRetryButton_Click(object sender, EventArgs e)
        {
            mUnityOrganizationNotificationLabel.Text = string.Empty;
            mGetUnityOrganizationsRetryButton.IsVisible = false;
            GetUnityOrganizations.Run(
                mUnityServicesRestApi,
                mAuthAccessToken,
                mProgressControls, this);
        }

        /// <summary>
        /// Same reset-then-retry pattern as the organizations retry, with its failure shown again
        /// through GetDatacenters.INotify.Error.
        /// </summary>
        void GetDatacentersRetryButton_Click(object sender, EventArgs e)
        {
            mDatacenterNotificationLabel.Text = string.Empty;
            mGetDatacentersRetryButton.IsVisible = false;
            GetDatacenters.Run(mPlasticWebRestApi,
                mProgressControls, this);
        }

        /// <summary>
        /// Passing an empty string to ShowError also clears the shared validation area used by the
        /// Fill and Create errors.
        /// </summary>
        void CleanNotificationLabels()
        {
            mUnityOrganizationNotificationLabel.Text = string.Empty;
            mOrganizationNotificationLabel.Text = string.Empty;
            mDatacenterNotificationLabel.Text = string.Empty;

            mProgressControls.ShowError(string.Empty);
        }

        /// <summary>
        /// Always selects the first entry, which fires UnityOrganizationComboBox_Changed and so may
        /// propose that organization's name.
        /// </summary>
        static void UpdateUnityOrganizations(
            ComboBox unityOrganizationComboBox,
            List<UnityOrganizationsResponse.Organization> unityOrganizations)
        {
            unityOrganizationComboBox.ItemsSource = unityOrganizations;
            unityOrganizationComboBox.SelectedIndex = 0;
        }

        static void UpdateDatacenters(
            ComboBox datacenterComboBox,
            TextBlock datacenterExplanation,
            List<AvailableRegion> datacenters,
            int defaultDatacenter)
        {
            datacenterComboBox.ItemsSource = datacenters;
            // Math.Max clamps a negative default to the first entry: -1 becomes 0, while 2 is used
            // as given.
            datacenterComboBox.SelectedIndex = Math.Max(0, defaultDatacenter);
            // The explanation stays hidden until a datacenter list has arrived at least once.
            datacenterExplanation.IsVisible = true;
        }

        /// <summary>
        /// True only when the box has text and it differs from the last proposal: "" gives false,
        /// "acme" against proposed "acme" gives false, "myorg" against "acme" gives true.
        /// </summary>
        static bool IsOrganizationNameEditedByUser(
            TextBox organizationNameTextBox, string lastProposedOrganizationName)
        {
            return !string.IsNullOrEmpty(organizationNameTextBox.Text) &&
                organizationNameTextBox.Text != lastProposedOrganizationName;
        }

        /// <summary>
        /// The three panel builders must run before ProgressControlsForDialogs is created, because
        /// they assign the combo boxes, text box and buttons that it receives.
        /// </summary>
        void BuildComponents()
        {
            ValidationArea validationArea = new ValidationArea();

            this.AddChildren(
                CreateHeaderPanel(),
                null,
                CreateContentPanel(),
                null,
                CreateValidationAndButtonsPanel(validationArea));

            // This one object is handed to every operation and to the Fill and Create error
            // callbacks. It wraps the validation area's progress and label and is given every
            // input and button of the panel.
            mProgressControls = new ProgressControlsForDialogs(
                validationArea.Progress, validationArea.Label,
                mUnityOrganizationComboBox,
                mGetUnityOrganizationsRetryButton,
                mDatacenterComboBox,
                mGetDatacentersRetryButton,
                mOrganizationNameTextBox,
                mGoBackButton,
                mCreateButton);
        }

        Panel CreateHeaderPanel()
        {
            StackPanel headerPanel = new StackPanel();

            TextBlock titleTextBlock =
                ControlBuilder.TextBlocks.CreateTitle(
                    "Create your cloud organization");

            titleTextBlock.VerticalAlignment = VerticalAlignment.Center;

            TextBlock explanationTextBlock =
                ControlBuilder.TextBlocks.CreateMultilineTextBlock(
                    "Create the cloud organization for your Cloud Drive workspaces " +
                    "where you can store all your creations, and collaborate with " +
                    "up to 3 people on the free tier. It'll contain the entire " +
                    "history, including all the changes of its files and directories.");

            explanationTextBlock.Margin = new Thickness(0, 5, 0, 10);
            explanationTextBlock.VerticalAlignment = VerticalAlignment.Center;

            headerPanel.Children.Add(titleTextBlock);
            headerPanel.Children.Add(explanationTextBlock);

            return headerPanel;
        }

        /// <summary>
        /// Fixes the top-to-bottom order of the three fields: Unity organization, organization
        /// name, datacenter.
        /// </summary>
        Panel CreateContentPanel()
        {
            StackPanel contentPanel = new StackPanel();

            PanelPacker.AddComponents(
                contentPanel,
                CreateUnityOrganizationPanel(),
                CreateOrganizationNamePanel(),
                CreateDatacenterPanel());

            return contentPanel;
        }

        Panel CreateUnityOrganizationPanel()
        {
            // The selection handler is hooked right after creation, so selections made later by
            // UpdateUnityOrganizations reach it.
            mUnityOrganizationComboBox = ControlBuilder.ComboBoxes.CreateComboBox(false);

            mEventExceptionsCatcher.SetSelectionChangedEvent(
                mUnityOrganizationComboBox,
                UnityOrganizationComboBox_Changed);

            // Renders each item through CreateUnityOrganizationComboBoxItem, showing the
            // organization's Name.
            mUnityOrganizationComboBox.ItemTemplate =
                new Avalonia.Controls.Templates.FuncDataTemplate<UnityOrganizationsResponse.Organization>(
                    (unityOrganization, _) => CreateUnityOrganizationComboBoxItem(unityOrganization));

            mUnityOrganizationNotificationLabel =
                ControlBuilder.TextBlocks.CreateMultilineTextBlock(string.Empty);

            mUnityOrganizationNotificationLabel.Foreground =
                ThemeBrushes.GetBrush(ThemeBrushes.Name.ErrorForeground);

            // The minimum height keeps the row's space even while the label is empty, and the
            // margin lines the message up under the input column that begins at
            // HORIZONTAL_ALIGNMENT.
            mUnityOrganizationNotificationLabel.MinHeight = NOTIFICATION_LABEL_HEIGHT;
            mUnityOrganizationNotificationLabel.Margin =
                new Thickness(HORIZONTAL_ALIGNMENT + 5, 0, 0, 0);

            mGetUnityOrganizationsRetryButton =
                ControlBuilder.Buttons.CreateButton(
                    PlasticLocalization.GetString(
                        PlasticLocalization.Name.Retry));

            // Stays hidden until GetUnityOrganizations.INotify.Error shows it.
            mGetUnityOrganizationsRetryButton.IsVisible = false;

            mEventExceptionsCatcher.SetClickEvent(
                mGetUnityOrganizationsRetryButton,
                GetUnityOrganizationsRetryButton_Click);

            TextBlock unityOrganizationLabel =
                ControlBuilder.TextBlocks.CreateTextBlock(
                    "Unity Cloud organization:");

            Panel result = EntriesPacker.CreateVPanel(
                EntriesPacker.CreateEntriesHPanel(
                    HORIZONTAL_ALIGNMENT,
                    unityOrganizationLabel,
                    mUnityOrganizationComboBox,
                    mGetUnityOrganizationsRetryButton),
                mUnityOrganizationNotificationLabel);

            // The top margin separates the first field from the header text.
            result.Margin = new Thickness(0, 20, 0, 0);

            return result;
        }

        Panel CreateOrganizationNamePanel()
        {
            mOrganizationNameTextBox = ControlBuilder.TextBoxes.CreateTextBox();

            // Hooked before mOrganizationNotificationLabel exists, so OrganizationName_Changed has
            // to tolerate a null label.
            mEventExceptionsCatcher.SetObservableTextProperty(
                mOrganizationNameTextBox,
                OrganizationName_Changed);

            mOrganizationNotificationLabel =
                ControlBuilder.TextBlocks.CreateMultilineTextBlock(string.Empty);

            // Starts in the error color; only IsValidOrganization.INotify.OrganizationAvailable
            // switches it to the success color.
            mOrganizationNotificationLabel.Foreground =
                ThemeBrushes.GetBrush(ThemeBrushes.Name.ErrorForeground);

            mOrganizationNotificationLabel.MinHeight = NOTIFICATION_LABEL_HEIGHT;
            mOrganizationNotificationLabel.Margin =
                new Thickness(HORIZONTAL_ALIGNMENT + 5, 0, 0, 0);

            TextBlock organizationLabel =
                ControlBuilder.TextBlocks.CreateTextBlock(
                    "BELBENEX organization:");

            return EntriesPacker.CreateVPanel(
                EntriesPacker.CreateEntriesHPanel(
                    HORIZONTAL_ALIGNMENT, organizationLabel, mOrganizationNameTextBox),
                mOrganizationNotificationLabel);
        }

        Panel CreateDatacenterPanel()
        {
            mDatacenterComboBox = ControlBuilder.ComboBoxes.CreateComboBox(false);

            mEventExceptionsCatcher.SetSelectionChangedEvent(
                mDatacenterComboBox, DatacenterComboBox_Changed);

            // Items show the region's Description, while CreateButton_Click sends the region's
            // Name.
            mDatacenterComboBox.ItemTemplate =
                new Avalonia.Controls.Templates.FuncDataTemplate<AvailableRegion>(
                    (datacenter, _) => CreateDatacenterComboBoxItem(datacenter));

            mDatacenterExplanation =
                ControlBuilder.TextBlocks.CreateTextBlock(
                    PlasticLocalization.GetString(
                        PlasticLocalization.Name.DatacenterCreateOrganizationExplanation));

            // Hidden until UpdateDatacenters runs, since the text describes a choice not yet
            // offered.
            mDatacenterExplanation.IsVisible = false;
            mDatacenterExplanation.Margin =
                new Thickness(HORIZONTAL_ALIGNMENT + 5, 0, 0, 0);

            mDatacenterNotificationLabel =
                ControlBuilder.TextBlocks.CreateMultilineTextBlock(string.Empty);

            mDatacenterNotificationLabel.Foreground =
                ThemeBrushes.GetBrush(ThemeBrushes.Name.ErrorForeground);

            mDatacenterNotificationLabel.MinHeight = NOTIFICATION_LABEL_HEIGHT;
            mDatacenterNotificationLabel.Margin =
                new Thickness(HORIZONTAL_ALIGNMENT + 5, 0, 0, 0);

            mGetDatacentersRetryButton =
                ControlBuilder.Buttons.CreateButton(
                    PlasticLocalization.GetString(
                        PlasticLocalization.Name.Retry));

            // Shown only by GetDatacenters.INotify.Error.
            mGetDatacentersRetryButton.IsVisible = false;

            mEventExceptionsCatcher.SetClickEvent(
                mGetDatacentersRetryButton,
                GetDatacentersRetryButton_Click);

            TextBlock datacenterLabel =
                ControlBuilder.TextBlocks.CreateTextBlock(
                    "BELBENEX datacenter:");

            return EntriesPacker.CreateVPanel(
                EntriesPacker.CreateEntriesHPanel(
                    HORIZONTAL_ALIGNMENT,
                    datacenterLabel,
                    mDatacenterComboBox,
                    mGetDatacentersRetryButton),
                mDatacenterExplanation,
                mDatacenterNotificationLabel);
        }

        /// <summary>
        /// Builds the bottom row: validation area on one side and the Back and Create buttons on
        /// the other.
        /// </summary>
        Panel CreateValidationAndButtonsPanel(ValidationArea validationArea)
        {
            mGoBackButton = ControlBuilder.Buttons.CreateButton(
                PlasticLocalization.GetString(PlasticLocalization.Name.BackButton));

            mEventExceptionsCatcher.SetClickEvent(
                mGoBackButton, GoBackButton_Click);

            mCreateButton = ControlBuilder.Buttons.CreateButton(
                PlasticLocalization.GetString(PlasticLocalization.Name.Create));

            // IsDefault lets Enter in the form trigger Create.
            mCreateButton.IsDefault = true;

            mEventExceptionsCatcher.SetClickEvent(
                mCreateButton, CreateButton_Click);

            // Both buttons get a floor of 100 before UniformControlWidth sets them to a common
            // width.
            mGoBackButton.MinWidth = mCreateButton.MinWidth = 100;

            UniformControlWidth.MakeUniformWidths(
                mGoBackButton, mCreateButton);

            validationArea.Margin = new Thickness(0, 0, 5, 0);

            Panel topPanel = EntriesPacker.CreateRightAlignedButtonsPanel();

            PlasticDialog.AddButtonsToPanelInSpecificOrder(
                topPanel,
                mGoBackButton,
                mCreateButton);

            DockPanel dockPanel = new DockPanel();
            dockPanel.AddChildren(null, validationArea, null, topPanel, null);

            return dockPanel;
        }

        /// <summary>
        /// A null item renders as a null control instead of failing on Name.
        /// </summary>
        static Control CreateUnityOrganizationComboBoxItem(
            UnityOrganizationsResponse.Organization unityOrganization)
        {
            if (unityOrganization == null)
                return null;

            return CreateComboBoxTextItem(unityOrganization.Name);
        }

        static Control CreateDatacenterComboBoxItem(AvailableRegion datacenter)
        {
            if (datacenter == null)
                return null;

            return CreateComboBoxTextItem(datacenter.Description);
        }

        /// <summary>
        /// Shared by both combo templates so that every item renders as a vertically centered text
        /// block.
        /// </summary>
        static Control CreateComboBoxTextItem(string text)
        {
            TextBlock label = ControlBuilder.TextBlocks.CreateTextBlock(text);
            label.VerticalAlignment = VerticalAlignment.Center;
            return label;
        }

        /// <summary>
        /// One instance both sets and unsets every handler; Dispose relies on this same catcher to
        /// remove them.
        /// </summary>
        readonly EventExceptionsCatcher mEventExceptionsCatcher =
            new EventExceptionsCatcher();

        ComboBox mUnityOrganizationComboBox;
        TextBlock mUnityOrganizationNotificationLabel;
        Button mGetUnityOrganizationsRetryButton;

        TextBox mOrganizationNameTextBox;
        TextBlock mOrganizationNotificationLabel;

        ComboBox mDatacenterComboBox;
        TextBlock mDatacenterExplanation;
        TextBlock mDatacenterNotificationLabel;
        Button mGetDatacentersRetryButton;

        Button mGoBackButton;
        Button mCreateButton;

        /// <summary>
        /// Assigned in BuildComponents and used by every operation run from this panel.
        /// </summary>
        IProgressControls mProgressControls;

        /// <summary>
        /// Set by whichever organizations load succeeded last and sent with the create request;
        /// null until one succeeds.
        /// </summary>
        string mUnityJWTToken;
        /// <summary>
        /// The name last written into the text box by code rather than typed;
        /// IsOrganizationNameEditedByUser compares against it.
        /// </summary>
        string mLastProposedOrganizationName;

        readonly IPlasticWebRestApi mPlasticWebRestApi;
        readonly IUnityServicesRestApi mUnityServicesRestApi;

        readonly string mUser;
        readonly string mAccessToken;
        readonly string mAuthAccessToken;

        readonly INotify mNotify;
        /// <summary>
        /// Readonly and created at the end of the constructor; until then OrganizationName_Changed
        /// skips it.
        /// </summary>
        readonly DelayedActionRunner mRunner;

        /// <summary>
        /// Used as the horizontal layout value for each label-and-input row, and plus 5 as the left
        /// margin of the messages beneath them.
        /// </summary>
        const int HORIZONTAL_ALIGNMENT = 220;
        const int NOTIFICATION_LABEL_HEIGHT = 15;
    }
}
