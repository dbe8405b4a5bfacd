/*
 * Lets a signed-in user pick one of their cloud organizations and reports the choice through
 * INotify. The constructor first builds the header, the combo box row and the Go back/Continue
 * buttons. It then sorts the supplied list in place and fills the combo box with it, preselecting
 * the given organization or the first entry. Continue passes the user, the selected name and that
 * same list object, now sorted, to ContinueToCreateWorkspace. Go back calls GoBackToSignInPanel,
 * and Dispose removes both click handlers registered through the shared EventExceptionsCatcher.
 */
using System;
using System.Collections.Generic;

using Avalonia.Controls;
using Avalonia.Interactivity;

using AppUiFramework;
using AppUiFramework.Controls;
using AppUiFramework.Exceptions;
using PlasticGui;

namespace VcsTray.CloudDrive.Welcome
{
    internal class SelectOrganizationPanel : StackPanel
    {
        internal SelectOrganizationPanel(
            string user,
            List<string> organizations,
            string selectedOrganization,
            INotify notify)
        {
            mUser = user;
            mOrganizations = organizations;
            mNotify = notify;

            // Must run before FillOrganizationComboBox, because CreateOrganizationPanel is what
            // assigns mOrganizationsComboBox.
            BuildComponents();

            FillOrganizationComboBox(mOrganizations, selectedOrganization, mOrganizationsComboBox);
        }

        internal void FocusComboBox()
        {
            mOrganizationsComboBox.Focus();
        }

        internal void Dispose()
        {
            mEventExceptionsCatcher.UnsetClickEvent(mContinueButton, ContinueButton_Clicked);
            mEventExceptionsCatcher.UnsetClickEvent(mGoBackButton, GoBackButton_Click);
        }

        /// <summary>
        /// ToString turns the selected entry back into the organization name. The list passed along
        /// is mOrganizations, already sorted in place by FillOrganizationComboBox.
        /// </summary>
        void ContinueButton_Clicked(object sender, System.EventArgs e)
        {
            mNotify.ContinueToCreateWorkspace(
                mUser, mOrganizationsComboBox.SelectedItem.ToString(), mOrganizations);
        }

        void GoBackButton_Click(object sender, EventArgs e)
        {
            mNotify.GoBackToSignInPanel();
        }

        /// <summary>
        /// Sorts the caller's list in place, so the new order is visible to anyone holding it. With
        /// ["b", "a"] and no preselection, the box shows a, b and selects a at index 0; if "b" is
        /// given, b is selected instead.
        /// </summary>
        static void FillOrganizationComboBox(
            List<string> organizations,
            string selectedOrganization,
            ComboBox comboBox)
        {
            organizations.Sort();
            comboBox.ItemsSource = organizations;

            if (string.IsNullOrEmpty(selectedOrganization))
            {
                comboBox.SelectedIndex = 0;
            }
            else comboBox.SelectedItem = selectedOrganization;
        }

        void BuildComponents()
        {
            Children.Add(CreateHeaderPanel());
            Children.Add(CreateOrganizationPanel());

            Children.Add(CreateButtonsPanel());
        }

        Avalonia.Controls.Panel CreateHeaderPanel()
        {
            StackPanel panel = new StackPanel();

            TextBlock title = ControlBuilder.TextBlocks.CreateTitle(
                "Select your cloud organization");
            title.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

            TextBlock label = ControlBuilder.TextBlocks.CreateMultilineTextBlock(
                $"Select the cloud organization for your Cloud Drive workspaces where you can store all your creations, and collaborate with up to 3 people on the free tier. It\'ll contain the entire history, including all the changes of its files and directories.");

            label.Margin = new Avalonia.Thickness(0, 5, 0, 10);
            label.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

            panel.Children.Add(title);
            panel.Children.Add(label);

            return panel;
        }

        Avalonia.Controls.Panel CreateOrganizationPanel()
        {
            mOrganizationsComboBox = ControlBuilder.ComboBoxes.CreateComboBox(false);

            Avalonia.Controls.Panel result = EntriesPacker.CreateEntriesHPanel(
                HORIZONTAL_ALIGNMENT,
                ControlBuilder.TextBlocks.CreateTextBlock("BELBENEX organization:"),
                mOrganizationsComboBox);

            result.Margin = new Avalonia.Thickness(0, 20);

            return result;
        }

        Avalonia.Controls.Panel CreateButtonsPanel()
        {
            mGoBackButton = ControlBuilder.Buttons.CreateButton(
                PlasticLocalization.GetString(PlasticLocalization.Name.SignInGoBack));
            mEventExceptionsCatcher.SetClickEvent(mGoBackButton, GoBackButton_Click);

            mContinueButton = ControlBuilder.Buttons.CreateButton(
                PlasticLocalization.GetString(PlasticLocalization.Name.Continue));
            mEventExceptionsCatcher.SetClickEvent(mContinueButton, ContinueButton_Clicked);

            mGoBackButton.MinWidth = mContinueButton.MinWidth = 100;
            UniformControlWidth.MakeUniformWidths(mGoBackButton, mContinueButton);

            Avalonia.Controls.Panel result = EntriesPacker.CreateRightAlignedButtonsPanel();
            result.Margin = new Avalonia.Thickness(0, 5);

            // The panel starts empty, and the helper decides the order in which Go back and
            // Continue are added to it.
            PlasticDialog.AddButtonsToPanelInSpecificOrder(result, mGoBackButton, mContinueButton);
            return result;
        }

        /// <summary>
        /// These are assigned while building, outside the constructor body, which is why these
        /// three fields aren't readonly.
        /// </summary>
        Button mGoBackButton;
        Button mContinueButton;
        ComboBox mOrganizationsComboBox;

        readonly string mUser;
        /// <summary>
        /// The same list object the caller passed in; it gets sorted in place and is later handed
        /// back through ContinueToCreateWorkspace.
        /// </summary>
        readonly List<string> mOrganizations;
        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();

        readonly INotify mNotify;

        /// <summary>
        /// Width of the label column; wider than the path panel's 60 because "BELBENEX organization:"
        /// is the longer label.
        /// </summary>
        const int HORIZONTAL_ALIGNMENT = 180;

        /// <summary>
        /// Implemented by the owner: GoBackToSignInPanel comes from the Go back button and
        /// ContinueToCreateWorkspace from Continue.
        /// </summary>
        internal interface INotify
        {
            void GoBackToSignInPanel();

            void ContinueToCreateWorkspace(
                string user,
                string selectedOrganization,
                List<string> organizations);
        }
    }
}
