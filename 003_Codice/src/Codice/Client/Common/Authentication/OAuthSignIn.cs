/*
 * Runs a browser-based sign-in. It opens the provider's SignInUrl, then, on a modal thread waiter,
 * polls IGetCredentialsFromState about once a second until credentials arrive or Cancel is called.
 * The after-operation delegate reports through INotify, treating SSO-mode credentials as cloud and
 * all others as on-premise. mbStop is shared between Cancel, the polling loop and the final
 * delegate, and is only read or written under mSyncLock.
 */
using System;
using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common.Authentication
{
    public class OAuthSignIn
    {
        public interface INotify
        {
            void SignedInForCloud(
                string chosenProviderName, Credentials credentials);

            void SignedInForOnPremise(
                string server, string proxy, Credentials credentials);

            void Cancel(string errorMessage);
        }

        public interface IOpenBrowser
        {
            void TryOpen(string url);
        }

        public class Browser : IOpenBrowser
        {
            void IOpenBrowser.TryOpen(string url)
            {
                OpenBrowser.TryOpen(url);
            }
        }

        const int CHECK_INTERVAL_MS = 1000;

        /// <summary>
        /// Written only by Cancel; read by the polling loop and by the after-operation delegate.
        /// </summary>
        bool mbStop = false;
        readonly object mSyncLock = new object();

        public void Cancel()
        {
            lock (mSyncLock)
            {
                mbStop = true;
            }
        }

        public void SignInForProviderInThreadWaiter(
            AuthProvider provider,
            string proxy,
            IAuthenticationProgressControls progressControls,
            INotify notify,
            IOpenBrowser browser,
            IGetCredentialsFromState getCredentialsFromState)
        {
            browser.TryOpen(provider.SignInUrl.AbsoluteUri);

            progressControls.ShowProgress(
                ClientCommonLocalization.GetString(
                    ClientCommonLocalization.Name.OAuthSignInCheckMessage));

            Credentials credentials = null;

            IThreadWaiter waiter = ThreadWaiter.GetModalWaiter();

            waiter.Execute(
                /*threadOperationDelegate*/ delegate
                {
                    // Each pass tries the lookup first, so a lookup that succeeds at once, as the
                    // on-premise one does, ends the loop without waiting.
                    while (true)
                    {
                        if (getCredentialsFromState.TryGetFromState(
                            out credentials))
                        {
                            return;
                        }

                        lock (mSyncLock)
                        {
                            if (mbStop)
                                return;

                            // Monitor.Wait releases mSyncLock while it waits up to
                            // CHECK_INTERVAL_MS, which lets Cancel take the lock. It returns true
                            // only if the monitor is pulsed; otherwise the loop polls again and
                            // mbStop is checked on the next pass.
                            if (System.Threading.Monitor.Wait(
                                mSyncLock, CHECK_INTERVAL_MS))
                            {
                                if (mbStop)
                                    return;
                            }
                        }
                    }
                },
                /*afterOperationDelegate*/ delegate
                {
                    progressControls.HideProgress();

                    if (waiter.Exception != null)
                    {
                        notify.Cancel(waiter.Exception.Message);
                        return;
                    }

                    lock (mSyncLock)
                    {
                        // Cancellation is reported through the same Cancel callback as an
                        // exception, but with an empty message.
                        if (mbStop)
                        {
                            notify.Cancel(string.Empty);
                            return;
                        }
                    }

                    // Reached only when the loop returned with credentials, so credentials is set
                    // here. The cloud path passes the provider's display name; the on-premise path
                    // passes its server and the given proxy.
                    if (credentials.Mode == SEIDWorkingMode.SSOWorkingMode)
                    {
                        notify.SignedInForCloud(
                            provider.ProviderName, credentials);

                        return;
                    }

                    notify.SignedInForOnPremise(
                        provider.Server, proxy, credentials);
                });
        }
    }
}
