/*
 * A static facade for user-facing dialogs. Initialize installs an IGuiMessage implementation and
 * optionally a title; every Show helper then forwards to that implementation. Helpers without a
 * title argument use GetTitle, which falls back to a built-in default when no title is set.
 * Initialize must run before any Show call, because the helpers dereference the stored
 * implementation without checking it. The state is process-wide, so a later Initialize replaces
 * the implementation for all callers.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class GuiMessage
    {
        /// <summary>
        /// Positive, Neutral and Negative correspond to the positiveButtonText, neutralButtonText
        /// and negativeButtonText arguments of the question methods.
        /// </summary>
        public enum GuiMessageResponseButton
        {
            Positive,
            Neutral,
            Negative,
            None
        }

        /// <summary>
        /// Passed through to the implementation. The static helpers use Warning for warnings,
        /// Critical for errors and Informational for information.
        /// </summary>
        public enum GuiMessageType
        {
            Informational,
            Warning,
            Critical,
            Question
        }

        /// <summary>
        /// Each static helper below forwards to one of these members, and the implementation
        /// decides how each dialog is rendered.
        /// </summary>
        public interface IGuiMessage
        {
            void ShowMessage(string title, string message, GuiMessageType messageType);

            void ShowError(string message);

            GuiMessageResponseButton ShowQuestion(
                string title, string message,
                string positiveButtonText,
                string neutralButtonText,
                string negativeButtonText);

            GuiMessageResponseButton ShowQuestion(
                string title, string message,
                string positiveButtonText,
                string neutralButtonText,
                string negativeButtonText,
                GuiMessageType messageType);

            GuiMessageResponseButton ShowQuestionWithCheckBox(
                string title,
                string message,
                string positiveButtonText,
                string neutralButtonText,
                string negativeButtonText,
                GuiMessageType messageType,
                MultiLinkLabelData dontShowAgainContent,
                out bool checkBoxValue);

            bool ShowQuestion(
                string title,
                string message,
                string yesButton);

            bool ShowQuestionWithLearnMore(
                string title,
                string message,
                string yesButton,
                string noButton,
                MultiLinkLabelData learnMoreContent);

            bool ShowYesNoQuestion(
                string title,
                string message);

            GuiMessageResponseButton ShowYesNoCancelQuestion(
                string title,
                string message);

            bool ShowYesNoQuestionWithType(
                string title,
                string message,
                GuiMessageType messageType);
        }

        /// <summary>
        /// Returns null until Initialize has been called.
        /// </summary>
        public static IGuiMessage Get()
        {
            return mGuiMessage;
        }

        /// <summary>
        /// Leaves any previously stored title unchanged.
        /// </summary>
        public static void Initialize(IGuiMessage plasticMessage)
        {
            mGuiMessage = plasticMessage;
        }

        /// <summary>
        /// A null or empty title makes GetTitle fall back to the default again.
        /// </summary>
        public static void Initialize(IGuiMessage plasticMessage, string title)
        {
            mGuiMessage = plasticMessage;
            mTitle = title;
        }

        /// <summary>
        /// Uses GetTitle, as do ShowError, both title-less information overloads and
        /// ShowYesNoCancelQuestion.
        /// </summary>
        public static void ShowWarning(string message)
        {
            mGuiMessage.ShowMessage(
                GetTitle(), message, GuiMessageType.Warning);
        }

        public static void ShowWarning(string title, string message)
        {
            mGuiMessage.ShowMessage(
                title, message, GuiMessageType.Warning);
        }

        public static bool ShowYesNoMessage(
            string title, string message, GuiMessageType messageType)
        {
            return mGuiMessage.ShowYesNoQuestionWithType(title, message, messageType);
        }

        /// <summary>
        /// Goes through ShowMessage with Critical, not through IGuiMessage.ShowError.
        /// </summary>
        public static void ShowError(string message)
        {
            mGuiMessage.ShowMessage(
                GetTitle(), message, GuiMessageType.Critical);
        }

        public static void ShowInformation(string message)
        {
            mGuiMessage.ShowMessage(
                GetTitle(), message, GuiMessageType.Informational);
        }

        public static void ShowInformation(string title, string message)
        {
            mGuiMessage.ShowMessage(
                title, message, GuiMessageType.Informational);
        }

        public static GuiMessageResponseButton ShowQuestion(
            string title,
            string message,
            string positiveButtonText,
            string neutralButtonText,
            string negativeButtonText)
        {
            return mGuiMessage.ShowQuestion(
                title, message,
                positiveButtonText,
                neutralButtonText,
                negativeButtonText);
        }

        public static GuiMessageResponseButton ShowQuestion(
            string title,
            string message,
            string positiveButtonText,
            string neutralButtonText,
            string negativeButtonText,
            GuiMessageType messageType)
        {
            return mGuiMessage.ShowQuestion(
                title, message,
                positiveButtonText,
                neutralButtonText,
                negativeButtonText,
                messageType);
        }

        /// <summary>
        /// checkBoxValue returns whatever the implementation assigns for the "don't show again" box
        /// built from dontShowAgainContent.
        /// </summary>
        public static GuiMessageResponseButton ShowQuestionWithCheckBox(
            string title,
            string message,
            string positiveButtonText,
            string neutralButtonText,
            string negativeButtonText,
            GuiMessageType messageType,
            MultiLinkLabelData dontShowAgainContent,
            out bool checkBoxValue)
        {
            return mGuiMessage.ShowQuestionWithCheckBox(
                title, message, 
                positiveButtonText, neutralButtonText, negativeButtonText,
                messageType, 
                dontShowAgainContent, 
                out checkBoxValue);
        }

        public static bool ShowQuestion(
            string title,
            string message,
            string yesButton)
        {
            return mGuiMessage.ShowQuestion(
                title, message, yesButton);
        }

        public static bool ShowQuestionWithLearnMore(
            string title,
            string message,
            string yesButton,
            string noButton,
            MultiLinkLabelData learnMoreContent)
        {
            return mGuiMessage.ShowQuestionWithLearnMore(
                title, message, yesButton, noButton, learnMoreContent);
        }

        public static bool ShowYesNoQuestion(string title,
            string message)
        {
            return mGuiMessage.ShowYesNoQuestion(title, message);
        }

        /// <summary>
        /// Unlike the other question helpers, this takes no title and supplies GetTitle itself.
        /// </summary>
        public static GuiMessageResponseButton ShowYesNoCancelQuestion(
            string message)
        {
            return mGuiMessage.ShowYesNoCancelQuestion(
                GetTitle(), message);
        }

        /// <summary>
        /// For example, after Initialize(impl, "") this returns DEFAULT_TITLE, and after
        /// Initialize(impl, "Merge") it returns "Merge".
        /// </summary>
        public static string GetTitle()
        {
            if (string.IsNullOrEmpty(mTitle))
                return DEFAULT_TITLE;

            return mTitle;
        }

        public static void ShowWorkInProgressInformation()
        {
            mGuiMessage.ShowMessage(
                GetTitle(),
                "We are currently working to add this functionality...",
                GuiMessageType.Informational);
        }

        /// <summary>
        /// Every helper calls through this field, so using one before Initialize throws
        /// NullReferenceException.
        /// </summary>
        static IGuiMessage mGuiMessage;
        static string mTitle = null;

        const string DEFAULT_TITLE = "Unity Version Control";
    }
}
