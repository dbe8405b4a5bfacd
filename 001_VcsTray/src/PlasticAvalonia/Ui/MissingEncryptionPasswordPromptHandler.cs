/*
 * Builds a new modal password window each time the encryption service asks about a server, then
 * blocks until it closes. It hands back the cipher of what was typed, or null. The owner comes
 * from mGetOwner when the prompt is shown, so the window centres over whatever that function
 * returns at that moment. A local accepted flag, set only by OK, tells a confirmed entry apart
 * from a cancelled or closed window.
 */
using System;

using Avalonia;
using Avalonia.Controls;

using Codice.Client.Common.Encryption;
using Codice.Utils;

using AppUiFramework;

using PlasticGui;

namespace PlasticAvalonia.Ui
{
    /// <summary>
    /// Asks the user for the password that encrypts the data of a server whose encryption is
    /// not configured here yet. No answer means no encryption is set up.
    /// </summary>
    public class MissingEncryptionPasswordPromptHandler :
        ClientEncryptionServiceProvider.IEncryptioPasswordProvider
    {
        public MissingEncryptionPasswordPromptHandler(Func<Window> getOwner)
        {
            mGetOwner = getOwner;
        }

        string ClientEncryptionServiceProvider.IEncryptioPasswordProvider.GetEncryptionEncryptedPassword(
            string server)
        {
            TextBox password = ControlBuilder.TextBoxes.CreateTextBox();
            password.PasswordChar = '*';

            // Only the OK handler sets this. Cancel, Escape through IsCancel, or closing the
            // window from its frame all leave it false.
            bool accepted = false;

            Window window = new Window();
            window.Title = "Encryption password";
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
            PlasticDialog.AddButtonsToPanelInSpecificOrder(buttons, cancelButton, okButton);

            Panel content = EntriesPacker.CreateVPanel(
                ControlBuilder.TextBlocks.CreateMultilineTextBlock(string.Format(
                    "The server {0} keeps its data encrypted. Enter the password to use:",
                    server)),
                password,
                buttons);
            content.Margin = new Thickness(MARGIN);
            content.MaxWidth = MAX_WIDTH;
            window.Content = content;

            // The result is read after this call, so it relies on ShowAndWait returning only once
            // the window has closed.
            ModalWindow.ShowAndWait(window, mGetOwner());

            // An accepted but empty entry counts the same as a cancel: it returns null and no
            // cipher is computed.
            if (!accepted || string.IsNullOrEmpty(password.Text))
                return null;

            // The typed text is never returned as is; it always passes through
            // CryptoServices.GetCipherPassword first.
            return CryptoServices.GetCipherPassword(password.Text);
        }

        readonly Func<Window> mGetOwner;

        const double MARGIN = 15;
        const double MAX_WIDTH = 400;
    }
}
