// CollaboratorsPanel picks a collaborator with SelectUserGroupDialog.SelectUser. The dialog lists
// the users of the organization's server (filtered as the user types) and hands back the chosen
// one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;

using AppUiFramework;
using Codice.CM.Common;
using Codice.LogWrapper;

using PlasticGui;
using PlasticGui.WorkspaceWindow.Security;

namespace PlasticAvalonia.WorkspaceWindow.Security
{
    internal class SelectUserGroupDialog : PlasticDialog
    {
        /// <summary>
        /// Shows the dialog modal to the parent and waits for it. projectGuid names the project the
        /// collaborator is for; the server lists the users of the whole organization, so it is kept
        /// for the log only.
        /// </summary>
        internal static UserGroupData SelectUser(
            string organization, string projectGuid, Window parentWindow)
        {
            SelectUserGroupDialog dialog = new SelectUserGroupDialog(organization, projectGuid);
            ModalWindow.ShowAndWait(dialog, parentWindow);
            // mResult stays Cancelled unless Accept resolved a name before closing. Cancel or
            // closing the window therefore returns Cancelled.
            return dialog.mResult;
        }

        SelectUserGroupDialog(string organization, string projectGuid)
        {
            mOrganization = organization;
            mProjectGuid = projectGuid;

            Title = PlasticLocalization.GetString(PlasticLocalization.Name.SelectCollaboratorTitle);
            Width = 420;
            Height = 420;

            SetTitle(PlasticLocalization.GetString(PlasticLocalization.Name.SelectCollaboratorTitle));
            BuildComponents();

            // Loading starts when the window opens rather than in the constructor. The dialog is
            // then already visible with the loading text while the server is queried.
            Opened += (sender, args) => LoadUsers();
        }

        void BuildComponents()
        {
            TextBlock explanation = ControlBuilder.TextBlocks.CreateMultilineTextBlock(
                PlasticLocalization.GetString(PlasticLocalization.Name.SelectCollaboratorExplanation));
            explanation.Margin = ControlBuilder.Margin.DefaultBottom;
            DockPanel.SetDock(explanation, Dock.Top);

            mFilterTextBox = ControlBuilder.TextBoxes.CreateTextBox();
            mFilterTextBox.Watermark =
                PlasticLocalization.GetString(PlasticLocalization.Name.UsersFilterWatermark);
            mFilterTextBox.Margin = ControlBuilder.Margin.DefaultBottom;
            // Typing refilters the list that is already loaded, locally; it does not query the
            // server again.
            mFilterTextBox.TextChanged += (sender, args) => ShowUsers();
            DockPanel.SetDock(mFilterTextBox, Dock.Top);

            mStatusTextBlock = ControlBuilder.TextBlocks.CreateTextBlock(
                PlasticLocalization.GetString(PlasticLocalization.Name.LoadingUsers));
            mStatusTextBlock.Margin = ControlBuilder.Margin.DefaultTop;
            DockPanel.SetDock(mStatusTextBlock, Dock.Bottom);

            mUsersListBox = new ListBox();
            mUsersListBox.SelectionMode = SelectionMode.Single;
            mUsersListBox.SelectionChanged += (sender, args) => UpdateSelectButton();
            // A double-tap goes straight to Accept, which ignores it when nothing is selected.
            mUsersListBox.DoubleTapped += (sender, args) => Accept();

            DockPanel content = new DockPanel();
            content.Children.Add(explanation);
            content.Children.Add(mFilterTextBox);
            content.Children.Add(mStatusTextBlock);
            content.Children.Add(mUsersListBox);
            AddComponents(content);

            mSelectButton = ControlBuilder.Buttons.CreatePrimaryButton(
                PlasticLocalization.GetString(PlasticLocalization.Name.SelectButton));
            mSelectButton.IsEnabled = false;
            mSelectButton.Click += SelectButton_Click;

            Button cancelButton = ControlBuilder.Buttons.CreateButton(
                PlasticLocalization.GetString(PlasticLocalization.Name.CancelButton));
            cancelButton.IsCancel = true;
            cancelButton.Click += (sender, args) => Close();

            AddButtons(mSelectButton, cancelButton);
        }

        void LoadUsers()
        {
            // The server calls run on a thread-pool thread. The continuation posts back to the UI
            // thread because controls may only be touched there.
            Task.Run(() =>
            {
                // The organization text is first resolved to a server. That server is used for the
                // user list here and later, through mServer, to resolve the chosen name.
                string server = Plastic.API.ResolveServerFromUserInput(mOrganization);
                SecurityMember[] users = Plastic.API.GetUsers(server, string.Empty);
                return (server, users);
            }).ContinueWith(task => Dispatcher.UIThread.Post(() =>
            {
                // On failure the status line shows the exception message. mUsers and mServer stay
                // null, so filtering does nothing and Accept returns at once.
                if (task.IsFaulted)
                {
                    Exception ex = task.Exception.GetBaseException();
                    mLog.DebugFormat("Cannot list the users of '{0}' (project {1}): {2}",
                        mOrganization, mProjectGuid, ex.Message);
                    mStatusTextBlock.Text = ex.Message;
                    return;
                }

                mServer = task.Result.server;
                // A null reply counts as empty. Groups are dropped and the rest are sorted by name
                // ignoring case, so "alpha", "Beta", "gamma" keep that order.
                mUsers = (task.Result.users ?? new SecurityMember[0])
                    .Where(user => !user.IsGroup)
                    .OrderBy(user => user.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                ShowUsers();
            }));
        }

        void ShowUsers()
        {
            // Before loading ends there is nothing to filter. Text typed early is applied when the
            // load calls ShowUsers.
            if (mUsers == null)
                return;

            string filter = mFilterTextBox.Text ?? string.Empty;

            // This is a case-insensitive substring match, and an empty filter keeps every name.
            // For example, "dev" keeps both "Developer" and "webdev".
            List<string> names = mUsers
                .Select(user => user.Name)
                .Where(name => name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            mUsersListBox.ItemsSource = names;
            mStatusTextBlock.Text = string.Empty;
            // The loading text is hidden once a list is shown. It reappears only when Accept
            // reports an error.
            mStatusTextBlock.IsVisible = false;
            // This keeps the Select button in step with whatever selection is left after the items
            // are replaced.
            UpdateSelectButton();
        }

        void UpdateSelectButton()
        {
            mSelectButton.IsEnabled = mUsersListBox.SelectedItem != null;
        }

        void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            Accept();
        }

        void Accept()
        {
            string name = mUsersListBox.SelectedItem as string;
            if (string.IsNullOrEmpty(name) || mServer == null)
                return;

            // The button is disabled while the name is resolved; on failure, UpdateSelectButton
            // enables it again.
            mSelectButton.IsEnabled = false;
            // Copied into a local, so the background lambda uses the server as it is at this
            // moment.
            string server = mServer;

            Task.Run(() => Plastic.API.GetSEIDFromName(server, name, false))
                .ContinueWith(task => Dispatcher.UIThread.Post(() =>
                {
                    // A null id is treated like an error, with the user name as the status text.
                    // The dialog stays open so another user can be chosen.
                    if (task.IsFaulted || task.Result == null)
                    {
                        string message = task.IsFaulted ?
                            task.Exception.GetBaseException().Message : name;
                        mStatusTextBlock.Text = message;
                        mStatusTextBlock.IsVisible = true;
                        UpdateSelectButton();
                        return;
                    }

                    mResult = new UserGroupData(true, task.Result, name);
                    Close();
                }));
        }

        /// <summary>
        /// This stays Cancelled until a lookup succeeds, so every other way out of the dialog
        /// returns it.
        /// </summary>
        UserGroupData mResult = UserGroupData.Cancelled;
        List<SecurityMember> mUsers;
        string mServer;

        TextBox mFilterTextBox;
        TextBlock mStatusTextBlock;
        ListBox mUsersListBox;
        Button mSelectButton;

        readonly string mOrganization;
        readonly string mProjectGuid;

        static readonly ILog mLog = LogManager.GetLogger("SelectUserGroupDialog");
    }
}
