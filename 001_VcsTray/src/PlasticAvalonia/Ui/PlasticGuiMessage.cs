/*
 * Routes every GuiMessage entry point through one Show method. Show maps the positive, neutral and
 * negative texts to buttons and returns which of them closed the window. Calls from other threads
 * are re-run on the UI thread through Invoke. On the UI thread, Show builds the window, shows it
 * and runs a nested dispatcher loop until the window's Closed event cancels a token, so the caller
 * blocks while the UI stays responsive. Message types, learn-more content and don't-show-again
 * content take no part in the window that is built.
 */
using System;
using System.Threading;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Threading;

using Codice.Client.Common;

using AppUiFramework;

namespace PlasticAvalonia.Ui
{
    /// <summary>
    /// The message boxes of the GUI. Each is a modal window that the call waits for, running
    /// the UI loop meanwhile. Before the GUI is up there is no window to show, and the message
    /// goes to the console instead, answered with the negative button.
    /// </summary>
    public class PlasticGuiMessage : GuiMessage.IGuiMessage
    {
        public PlasticGuiMessage(Window owner)
        {
            mOwner = owner;
        }

        void GuiMessage.IGuiMessage.ShowMessage(
            string title, string message, GuiMessage.GuiMessageType messageType)
        {
            // OK is passed as the negative text, so it is the only button. Its click returns
            // Negative, which this void call discards.
            Show(title, message, null, null, OK_BUTTON);
        }

        void GuiMessage.IGuiMessage.ShowError(string message)
        {
            Show(GuiMessage.GetTitle(), message, null, null, OK_BUTTON);
        }

        GuiMessage.GuiMessageResponseButton GuiMessage.IGuiMessage.ShowQuestion(
            string title, string message,
            string positiveButtonText, string neutralButtonText, string negativeButtonText)
        {
            return Show(title, message, positiveButtonText, neutralButtonText, negativeButtonText);
        }

        GuiMessage.GuiMessageResponseButton GuiMessage.IGuiMessage.ShowQuestion(
            string title, string message,
            string positiveButtonText, string neutralButtonText, string negativeButtonText,
            GuiMessage.GuiMessageType messageType)
        {
            return Show(title, message, positiveButtonText, neutralButtonText, negativeButtonText);
        }

        GuiMessage.GuiMessageResponseButton GuiMessage.IGuiMessage.ShowQuestionWithCheckBox(
            string title, string message,
            string positiveButtonText, string neutralButtonText, string negativeButtonText,
            GuiMessage.GuiMessageType messageType,
            MultiLinkLabelData dontShowAgainContent,
            out bool checkBoxValue)
        {
            // No checkbox is built, so the out value is always false.
            checkBoxValue = false;
            return Show(title, message, positiveButtonText, neutralButtonText, negativeButtonText);
        }

        bool GuiMessage.IGuiMessage.ShowQuestion(string title, string message, string yesButton)
        {
            // Cancel fills the negative slot. Only a click on yesButton gives true; Cancel or
            // closing the window gives false.
            return Show(title, message, yesButton, null, CANCEL_BUTTON) ==
                GuiMessage.GuiMessageResponseButton.Positive;
        }

        bool GuiMessage.IGuiMessage.ShowQuestionWithLearnMore(
            string title, string message, string yesButton, string noButton,
            MultiLinkLabelData learnMoreContent)
        {
            return Show(title, message, yesButton, null, noButton) ==
                GuiMessage.GuiMessageResponseButton.Positive;
        }

        bool GuiMessage.IGuiMessage.ShowYesNoQuestion(string title, string message)
        {
            return Show(title, message, YES_BUTTON, null, NO_BUTTON) ==
                GuiMessage.GuiMessageResponseButton.Positive;
        }

        GuiMessage.GuiMessageResponseButton GuiMessage.IGuiMessage.ShowYesNoCancelQuestion(
            string title, string message)
        {
            return Show(title, message, YES_BUTTON, NO_BUTTON, CANCEL_BUTTON);
        }

        bool GuiMessage.IGuiMessage.ShowYesNoQuestionWithType(
            string title, string message, GuiMessage.GuiMessageType messageType)
        {
            return Show(title, message, YES_BUTTON, null, NO_BUTTON) ==
                GuiMessage.GuiMessageResponseButton.Positive;
        }

        GuiMessage.GuiMessageResponseButton Show(
            string title, string message,
            string positiveButtonText, string neutralButtonText, string negativeButtonText)
        {
            // Application.Current is null until an application exists, and only a classic desktop
            // lifetime owns windows that could host the dialog.
            if (Application.Current == null ||
                !(Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime))
            {
                Console.Error.WriteLine("{0}: {1}", title, message);
                return GuiMessage.GuiMessageResponseButton.Negative;
            }

            if (!Dispatcher.UIThread.CheckAccess())
            {
                // Invoke blocks this thread until the nested Show, with its own UI loop, finishes
                // on the UI thread, then passes its answer back.
                return Dispatcher.UIThread.Invoke(() => Show(
                    title, message, positiveButtonText, neutralButtonText, negativeButtonText));
            }

            // This stays None when the window is closed without a button, for example from its
            // title bar. The bool overloads read None as false.
            GuiMessage.GuiMessageResponseButton result = GuiMessage.GuiMessageResponseButton.None;

            Window window = new Window();
            window.Title = title;
            window.SizeToContent = SizeToContent.WidthAndHeight;
            window.MaxWidth = MAX_WIDTH;
            window.CanResize = false;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Panel buttons = EntriesPacker.CreateRightAlignedButtonsPanel();
            AddButton(buttons, positiveButtonText, GuiMessage.GuiMessageResponseButton.Positive,
                window, r => result = r);
            AddButton(buttons, neutralButtonText, GuiMessage.GuiMessageResponseButton.Neutral,
                window, r => result = r);
            AddButton(buttons, negativeButtonText, GuiMessage.GuiMessageResponseButton.Negative,
                window, r => result = r);

            Panel content = EntriesPacker.CreateVPanel(
                ControlBuilder.TextBlocks.CreateMultilineTextBlock(message), buttons);
            content.Margin = new Thickness(MARGIN);
            window.Content = content;

            CancellationTokenSource closed = new CancellationTokenSource();
            // Cancelling this token on Closed is what ends the nested MainLoop below.
            window.Closed += (sender, args) => closed.Cancel();

            if (mOwner != null)
                window.ShowDialog(mOwner);
            else
                window.Show();

            // Runs the dispatcher on this stack frame until the token is cancelled. Button
            // handlers set result before calling Close, so the value is final when the loop exits.
            Dispatcher.UIThread.MainLoop(closed.Token);
            return result;
        }

        static void AddButton(
            Panel panel, string text, GuiMessage.GuiMessageResponseButton response,
            Window window, Action<GuiMessage.GuiMessageResponseButton> setResult)
        {
            // A null or empty text leaves that slot out. For example, ShowYesNoQuestion passes a
            // null neutral text and so shows only Yes and No.
            if (string.IsNullOrEmpty(text))
                return;

            Button button = ControlBuilder.Buttons.CreateButton(text);
            button.Click += (sender, args) =>
            {
                setResult(response);
                window.Close();
            };
            panel.Children.Add(button);
        }

        readonly Window mOwner;

        const string OK_BUTTON = "OK";
        const string YES_BUTTON = "Yes";
        const string NO_BUTTON = "No";
        const string CANCEL_BUTTON = "Cancel";
        const double MAX_WIDTH = 500;
        const double MARGIN = 15;
    }
}
