/*
 * Called from any thread, AskUserForCredentials re-enters itself on the UI thread through a
 * blocking Dispatcher.Invoke, so the caller waits for the user's answer. On the UI thread it
 * builds a window with user and password boxes and OK and Cancel buttons. It shows that window
 * modally over the window returned by getOwner and waits. OK sets a flag captured by the handlers.
 * The result is Success with Credentials in the same working mode only if OK was pressed and a
 * user name typed, and Failure otherwise.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

using Codice.Client.Common;
using Codice.Client.Common.Connection;
using Codice.CM.Common;

using AppUiFramework;

using PlasticGui;

namespace PlasticAvalonia.Ui
{
    /// <summary>
    /// Asks the user for the user name and password of a server, in a modal window over the
    /// window in front.
    /// </summary>
    public class CredentialsUIImpl : AskCredentialsToUser.IGui
    {
        /// <summary>
        /// The owner is read through the delegate at each prompt, so it follows whichever window is
        /// current at that time.
        /// </summary>
        public CredentialsUIImpl(Func<Window> getOwner)
        {
            mGetOwner = getOwner;
        }

        AskCredentialsToUser.DialogData AskCredentialsToUser.IGui.AskUserForCredentials(
            string server, SEIDWorkingMode seidWorkingMode)
        {
            // Asked from worker threads while connecting: the window is built on the UI thread.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                return Dispatcher.UIThread.Invoke(() => ((AskCredentialsToUser.IGui)this)
                    .AskUserForCredentials(server, seidWorkingMode));
            }

            TextBox user = ControlBuilder.TextBoxes.CreateTextBox();
            TextBox password = ControlBuilder.TextBoxes.CreateTextBox();
            password.PasswordChar = '*';

            // Only OK sets this flag. Closing by Cancel, by Escape or by the title bar leaves it
            // false, which yields Failure.
            bool accepted = false;

            Window window = new Window();
            window.Title = "Credentials for " + ResolveServer.ToDisplayString(server);
            window.SizeToContent = SizeToContent.WidthAndHeight;
            window.CanResize = false;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            Button okButton = ControlBuilder.Buttons.CreatePrimaryButton(
                PlasticLocalization.GetString(PlasticLocalization.Name.LabelOk));
            okButton.IsDefault = true;
            okButton.Click += (sender, args) =>
            {
                accepted = true;
                window.Close();
            };

            Button cancelButton = ControlBuilder.Buttons.CreateButton(
                PlasticLocalization.GetString(PlasticLocalization.Name.LabelCancel));
            cancelButton.IsCancel = true;
            cancelButton.Click += (sender, args) => window.Close();

            Panel buttons = EntriesPacker.CreateRightAlignedButtonsPanel();
            // PlasticDialog decides the placement order of Cancel and OK in the panel.
            PlasticDialog.AddButtonsToPanelInSpecificOrder(buttons, cancelButton, okButton);

            Panel content = EntriesPacker.CreateVPanel(
                EntriesPacker.CreateEntriesHPanel(
                    LABEL_WIDTH, ControlBuilder.TextBlocks.CreateTextBlock("User"), user),
                EntriesPacker.CreateEntriesHPanel(
                    LABEL_WIDTH, ControlBuilder.TextBlocks.CreateTextBlock("Password"), password),
                buttons);
            content.Margin = new Thickness(MARGIN);
            content.MinWidth = MIN_WIDTH;
            window.Content = content;

            ModalWindow.ShowAndWait(window, mGetOwner());

            // An empty user name counts as a refusal even after OK. An empty password does not,
            // because a null password becomes an empty string below.
            if (!accepted || string.IsNullOrEmpty(user.Text))
                return AskCredentialsToUser.DialogData.Failure(seidWorkingMode);

            return AskCredentialsToUser.DialogData.Success(new Credentials(
                new SEID(user.Text, false, password.Text ?? string.Empty), seidWorkingMode));
        }

        readonly Func<Window> mGetOwner;

        const double LABEL_WIDTH = 80;
        const double MARGIN = 15;
        const double MIN_WIDTH = 350;
    }
}
