/*
 * Shows the sign-in view, stacking a logo and title, an OAuth sign-in button, a privacy statement
 * and a red error label from top to bottom in that order. The button is given the caller's notify
 * and REST API, so the sign-in outcome goes straight to the owner. The owner then sets or clears
 * the label with ShowErrorNotification and CleanErrorNotification. Dispose releases the button,
 * the only disposable member.
 */
using Avalonia.Controls;

using AppUiFramework;
using AppUiFramework.Controls;
using AppUiFramework.Theme;
using Codice.Client.Common.Authentication;
using PlasticAvalonia.Home.Repositories.Accounts;
using PlasticAvalonia.Home.Repositories.Accounts.CreateAccount;
using PlasticGui;

namespace VcsTray.CloudDrive.Welcome
{
    internal class SignInPanel : StackPanel
    {
        internal SignInPanel(
            Codice.Client.Common.WebApi.IPlasticWebRestApi restApi,
            OAuthSignInButton.INotify notify)
        {
            BuildComponents(restApi, notify);
        }

        internal void Dispose()
        {
            mSignInWithUnityButton.Dispose();
        }

        /// <summary>
        /// Empties the label's text rather than removing the label, so its fixed height keeps the
        /// layout the same size.
        /// </summary>
        internal void CleanErrorNotification()
        {
            mNotificationLabel.Text = string.Empty;
        }

        internal void ShowErrorNotification(string errorMessage)
        {
            mNotificationLabel.Text = errorMessage;
        }

        void BuildComponents(
            Codice.Client.Common.WebApi.IPlasticWebRestApi restApi,
            OAuthSignInButton.INotify notify)
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            Margin = new Avalonia.Thickness(5, 0);

            // One fresh session id is shared by the auth provider and the credentials builder so
            // both refer to the same sign-in session; each panel built gets its own id.
            System.Guid currentSessionId = System.Guid.NewGuid();

            // The notify given to the button is the caller's, so success or failure of the OAuth
            // flow is reported outside this panel.
            mSignInWithUnityButton = new OAuthSignInButton(
                GetAuthProviders.GetUnityIdAuthProvider(string.Empty, currentSessionId),
                string.Empty,
                this,
                notify,
                GetCredentialsFromState.Build(
                    string.Empty,
                    currentSessionId,
                    Codice.CM.Common.SEIDWorkingMode.SSOWorkingMode,
                    restApi));

            mSignInWithUnityButton.Margin = new Avalonia.Thickness(0, 15);

            mNotificationLabel = ControlBuilder.TextBoxes.CreateSelectableMultilineLabel();
            // A fixed height reserves space for an error whether or not one is currently shown.
            mNotificationLabel.Height = VALIDATION_LABEL_HEIGHT;
            mNotificationLabel.Foreground = ThemeBrushes.GetBrush(
                ThemeBrushes.Name.TextBoxError);

            // StackPanel lays children out in insertion order, so this order is the on-screen
            // order.
            Children.Add(CreateTitlePanel());
            Children.Add(mSignInWithUnityButton);
            Children.Add(PrivacyStatementLabel.Create());
            Children.Add(mNotificationLabel);
        }

        Avalonia.Controls.Panel CreateTitlePanel()
        {
            TextBlock title = ControlBuilder.TextBlocks.CreateTextBlock(
                "Sign in to Unity Cloud Drive");

            title.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            title.Margin = ControlBuilder.Margin.DefaultTop;
            title.FontSize = TITLE_SIZE;

            Image logo = ControlBuilder.Images.CreateImage(
                PlasticImages.GetImage(PlasticImages.Name.PlasticLogo), 55, 70);

            logo.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            logo.Margin = ControlBuilder.Margin.DefaultBottom;

            Avalonia.Controls.Panel result = EntriesPacker.CreateVPanel(logo, title);

            result.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            result.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            result.Margin = new Avalonia.Thickness(0, 5);
            return result;
        }

        OAuthSignInButton mSignInWithUnityButton;
        TextBox mNotificationLabel;

        const int TITLE_SIZE = 22;
        const int VALIDATION_LABEL_HEIGHT = 48;
    }
}
