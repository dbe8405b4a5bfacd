/*
 * Collects the folder where Cloud Drive workspaces will be created and hands it to the owner
 * through INotify. The constructor builds a header, a path row (text box, browse button and red
 * error label) and an OK/Cancel row. Browse fills the text box from a folder dialog. OK trims and
 * validates the text, then either shows the validation error or calls StartCloudDrive, and Cancel
 * calls Cancel. Click handlers are attached through one EventExceptionsCatcher while building and
 * are removed by Dispose, which the owner should call when the panel is discarded.
 */
using System;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

using AppUiFramework;
using AppUiFramework.Controls;
using AppUiFramework.Exceptions;
using AppUiFramework.Theme;
using PlasticAvalonia.Ui;
using PlasticGui;

namespace VcsTray.CloudDrive.Welcome
{
    internal class SelectCloudDrivePathPanel : DockPanel
    {
        internal SelectCloudDrivePathPanel(
            INotify notify,
            Window parentWindow,
            string proposedPath)
        {
            mNotify = notify;
            mParentWindow = parentWindow;
            // BuildComponents returns the controls through out parameters because readonly fields
            // like mPathTextBox can only be assigned in the constructor. mEventExceptionsCatcher
            // is already created by its field initializer, which runs before this body, so
            // handlers can be registered during building.
            BuildComponents(
                proposedPath,
                out mPathTextBox,
                out mBrowseButton,
                out mNotificationLabel,
                out mOkButton,
                out mCancelButton);
        }

        /// <summary>
        /// Selecting before focusing lets the user replace the whole proposed path just by typing.
        /// </summary>
        internal void FocusEntry()
        {
            mPathTextBox.SelectAll();
            mPathTextBox.Focus();
        }

        /// <summary>
        /// Removes the three click handlers registered in CreatePathPanel and CreateButtonsPanel,
        /// passing the same method groups so each removal matches its registration.
        /// </summary>
        internal void Dispose()
        {
            mEventExceptionsCatcher.UnsetClickEvent(mBrowseButton, BrowseButton_Clicked);
            mEventExceptionsCatcher.UnsetClickEvent(mOkButton, OkButton_Clicked);
            mEventExceptionsCatcher.UnsetClickEvent(mCancelButton, CancelButton_Clicked);
        }

        /// <summary>
        /// As an async void handler it has no Task for an exception to flow into, so the catch
        /// routes any failure to the shared exception handler instead of letting it escape the
        /// event.
        /// </summary>
        async void BrowseButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                OpenFolderDialog dialog = new OpenFolderDialog();
                // The dialog's starting folder is derived from whatever is currently typed, so a
                // partly edited path still steers where browsing begins.
                dialog.Directory = PlasticGui.CreateWorkspaceDialogUserAssistant.
                    GetDefaultPath(mPathTextBox.Text);
                string path = await dialog.ShowAsync(mParentWindow);

                // A cancelled dialog yields null or empty, and then the current text is left
                // untouched.
                if (string.IsNullOrEmpty(path))
                    return;

                mPathTextBox.Text = path;
                mPathTextBox.SelectAll();
                mPathTextBox.Focus();
            }
            catch (Exception ex)
            {
                Codice.Client.Common.Threading.ExceptionsHandler.HandleException(ex);
            }
        }

        void OkButton_Clicked(object sender, EventArgs e)
        {
            // Null text becomes empty and surrounding spaces are dropped, so " /home/a/cd " is
            // validated and passed on as "/home/a/cd".
            string workspacePath = mPathTextBox.Text?.Trim() ?? string.Empty;

            if (!ValidatePath(workspacePath))
                return;

            mNotify.StartCloudDrive(workspacePath);
        }

        void CancelButton_Clicked(object sender, EventArgs e)
        {
            mNotify.Cancel();
        }

        /// <summary>
        /// Returns true only when IsValidWorkspacePath accepts the path; otherwise it writes the
        /// validator's error text to the label and the panel stays open for another try.
        /// </summary>
        bool ValidatePath(string path)
        {
            string error;
            if (PlasticGui.InputValidator.IsValidWorkspacePath(path, out error))
                return true;

            mNotificationLabel.Text = error;
            return false;
        }

        void BuildComponents(
            string proposedPath,
            out TextBox pathTextBox,
            out Button browseButton,
            out TextBox notificationLabel,
            out Button okButton,
            out Button cancelButton)
        {
            this.AddChildren(
                CreateHeaderPanel(),
                null,
                CreatePathPanel(
                  proposedPath, out pathTextBox, out browseButton, out notificationLabel),
                null,
                CreateButtonsPanel(out okButton, out cancelButton));
        }

        static Avalonia.Controls.Panel CreateHeaderPanel()
        {
            StackPanel panel = new StackPanel();

            TextBlock title = ControlBuilder.TextBlocks.CreateTitle(
                "Select a place for your files");

            title.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

            TextBlock label = ControlBuilder.TextBlocks.CreateMultilineTextBlock(
                $"Select the path on your disk where your Cloud Drive workspaces will be placed. It will just contain the files you use to work, allowing you to upload changes and download them automatically.");

            label.Margin = new Avalonia.Thickness(0, 5, 0, 10);
            label.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

            panel.Children.Add(title);
            panel.Children.Add(label);

            return panel;
        }

        Avalonia.Controls.Panel CreatePathPanel(
            string proposedPath,
            out TextBox pathTextBox,
            out Button browseButton,
            out TextBox notificationLabel)
        {
            pathTextBox = ControlBuilder.TextBoxes.CreateTextBox();
            pathTextBox.Margin = new Avalonia.Thickness(0, 5, 0, 0);
            pathTextBox.Text = proposedPath;

            browseButton = ControlBuilder.Buttons.CreateButton(
                PlasticLocalization.GetString(
                    PlasticLocalization.Name.CreateOrganizationBrowseLocation));

            // Registered through the catcher so Dispose can remove this exact handler later.
            mEventExceptionsCatcher.SetClickEvent(browseButton, BrowseButton_Clicked);

            browseButton.Margin = new Avalonia.Thickness(5, 5, 0, 0);
            browseButton.MinWidth = 100;

            notificationLabel = ControlBuilder.TextBoxes.CreateSelectableMultilineLabel();

            notificationLabel.Foreground = ThemeBrushes.GetBrush(
                ThemeBrushes.Name.TextBoxError);

            // A fixed height keeps room for a few lines of error text whether or not a message is
            // present.
            notificationLabel.Height = VALIDATION_LABEL_HEIGHT;
            // The left margin is HORIZONTAL_ALIGNMENT + 5 = 65, the 60-wide label column plus 5,
            // so the error starts under the text box rather than under "Path:".
            notificationLabel.Margin = new Avalonia.Thickness(
                HORIZONTAL_ALIGNMENT + 5, 0, 0, 0);

            Avalonia.Controls.Panel result = EntriesPacker.CreateVPanel(
                EntriesPacker.CreateEntriesHPanel(
                    HORIZONTAL_ALIGNMENT,
                    ControlBuilder.TextBlocks.CreateTextBlock("Path:"),
                    pathTextBox,
                    new Control[] { browseButton }),
                notificationLabel);

            result.Margin = new Avalonia.Thickness(0, 20);
            return result;
        }

        Avalonia.Controls.Panel CreateButtonsPanel(
            out Button okButton,
            out Button cancelButton)
        {
            okButton = ControlBuilder.Buttons.CreatePrimaryButton(
                PlasticLocalization.GetString(
                    PlasticLocalization.Name.CreateButton));

            // IsDefault lets Enter raise OK's click and IsCancel lets Escape raise Cancel's, both
            // reaching the same handlers as a mouse click.
            okButton.IsDefault = true;
            mEventExceptionsCatcher.SetClickEvent(okButton, OkButton_Clicked);

            cancelButton = ControlBuilder.Buttons.CreateButton(
                PlasticLocalization.GetString(
                    PlasticLocalization.Name.CancelButton));

            cancelButton.IsCancel = true;
            mEventExceptionsCatcher.SetClickEvent(cancelButton, CancelButton_Clicked);

            okButton.MinWidth = cancelButton.MinWidth = 100;

            // On Windows OK comes before Cancel; other platforms get Cancel first.
            return Codice.Utils.PlatformIdentifier.IsWindows() ?
                EntriesPacker.CreateRightAlignedButtonsPanel(okButton, cancelButton) :
                EntriesPacker.CreateRightAlignedButtonsPanel(cancelButton, okButton);
        }

        /// <summary>
        /// Implemented by the panel's owner: StartCloudDrive receives the trimmed, validated path,
        /// and Cancel is raised by the Cancel button.
        /// </summary>
        internal interface INotify
        {
            void StartCloudDrive(string cloudDrivePath);

            void Cancel();
        }

        /// <summary>
        /// Width of the "Path:" label column, also used to indent the error label.
        /// </summary>
        const int HORIZONTAL_ALIGNMENT = 60;
        const int VALIDATION_LABEL_HEIGHT = 48;

        readonly TextBox mPathTextBox;
        readonly Button mBrowseButton;
        readonly TextBox mNotificationLabel;
        readonly Button mOkButton;
        readonly Button mCancelButton;

        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();

        readonly INotify mNotify;
        readonly Window mParentWindow;
    }
}
