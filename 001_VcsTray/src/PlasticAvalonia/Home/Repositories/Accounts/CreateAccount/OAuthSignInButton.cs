/*
 * A button for one AuthProvider that passes the sign-in to its INotify owner when clicked. Email
 * providers go to SignInWithEmail with the provider's server and the proxy, and the others go to
 * SignInWithProvider with the provider and the credentials source. Each call carries previousView,
 * the view to return to. The click handler is attached through an EventExceptionsCatcher in the
 * constructor and detached in Dispose, so the owner must dispose the button to drop that handler.
 */
using System;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

using Codice.Client.Common.Authentication;

using AppUiFramework;
using AppUiFramework.Exceptions;

namespace PlasticAvalonia.Home.Repositories.Accounts.CreateAccount
{
    /// <summary>
    /// The button that signs in with one authentication provider; it hands the sign-in to its
    /// owner, telling which view to go back to.
    /// </summary>
    internal class OAuthSignInButton : Button, IDisposable
    {
        internal interface INotify
        {
            void SignInWithProvider(
                Control previousView,
                AuthProvider provider,
                string proxy,
                IGetCredentialsFromState getCredentialsFromState);

            /// <summary>
            /// An email sign-in needs only the server and the proxy, not the source of credentials
            /// that the provider path takes.
            /// </summary>
            void SignInWithEmail(Control previousView, string server, string proxy);
        }

        internal OAuthSignInButton(
            AuthProvider provider,
            string proxy,
            Control previousView,
            INotify notify,
            IGetCredentialsFromState getCredentialsFromState)
        {
            mProvider = provider;
            mProxy = proxy;
            mPreviousView = previousView;
            mNotify = notify;
            mGetCredentialsFromState = getCredentialsFromState;

            // The label is composed from the provider's own name with fixed English text.
            Content = "Sign in with " + provider.ProviderName;
            HorizontalAlignment = HorizontalAlignment.Center;
            MinWidth = MIN_WIDTH;
            HorizontalContentAlignment = HorizontalAlignment.Center;

            // Dispose must pass the same catcher and the same handler to UnsetClickEvent for the
            // subscription to be removed.
            mEventExceptionsCatcher.SetClickEvent(this, SignInButton_Click);
        }

        public void Dispose()
        {
            mEventExceptionsCatcher.UnsetClickEvent(this, SignInButton_Click);
        }

        /// <summary>
        /// An email provider signs in with user and password on its server; the others through
        /// the browser.
        /// </summary>
        void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            if (mProvider.Type == AuthProvider.ProviderType.Email)
            {
                mNotify.SignInWithEmail(mPreviousView, mProvider.Server, mProxy);
                return;
            }

            mNotify.SignInWithProvider(
                mPreviousView, mProvider, mProxy, mGetCredentialsFromState);
        }

        readonly AuthProvider mProvider;
        readonly string mProxy;
        readonly Control mPreviousView;
        readonly INotify mNotify;
        readonly IGetCredentialsFromState mGetCredentialsFromState;
        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();

        const double MIN_WIDTH = 240;
    }
}
