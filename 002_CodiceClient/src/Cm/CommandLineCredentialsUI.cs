/*
 * Collects server credentials on the console, either as a typed user name and password or through
 * a browser-based sign-in. For browser sign-in, fetching the provider list and the sign-in itself
 * each run on a background worker started through thread-waiter helpers. Meanwhile the calling
 * thread polls notification objects whose volatile flags those workers set, sleeping 100 ms
 * between checks. One session GUID ties the provider lookup to the later credential fetch.
 * Progress and errors share one console line through carriage returns, and the waiters get their
 * timers from ConsoleTimerBuilder, backed by System.Timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Client.Common.Authentication;
using Codice.Client.Common.Connection;
using static Codice.Client.Common.Connection.AskCredentialsToUser;
using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi;
using Codice.Utils;

namespace Codice.Client.Cm
{
    internal sealed class CommandLineCredentialsUI :
        AskCredentialsToUser.IGui
    {
        /// <summary>
        /// The three SSO modes (cloud, OIDC, SAML) go through browser sign-in; every other mode falls back to a
        /// console user and password prompt.
        /// </summary>
        Codice.Client.Common.Connection.AskCredentialsToUser.DialogData
            AskCredentialsToUser.IGui.AskUserForCredentials(
                string server,
                Codice.CM.Common.SEIDWorkingMode seidWorkingMode)
        {
            switch (seidWorkingMode)
            {
                case SEIDWorkingMode.SSOWorkingMode:
                case SEIDWorkingMode.OIDCWorkingMode:
                case SEIDWorkingMode.SAMLWorkingMode:
                    // A new REST API client is created for each browser-based request.
                    return AskForBrowserBasedAuthCredentials(
                        server,
                        seidWorkingMode,
                        new PlasticWebRestApi());
            }

            return AskForUserPasswordCredentials(server, seidWorkingMode);
        }

        /// <summary>
        /// Always reports success: whatever is typed, including an empty user name, goes into the
        /// credentials, and nothing here checks it. The password is read through
        /// ConsoleUtils.ReadPassword rather than Console.ReadLine.
        /// </summary>
        static DialogData AskForUserPasswordCredentials(
            string server,
            SEIDWorkingMode seidWorkingMode)
        {
            Console.WriteLine(CmLocalization.GetString(
                CmLocalization.Name.EnterUserCredentials,
                ResolveServer.ToDisplayString(server)));
            Console.Write(CmLocalization.GetString(CmLocalization.Name.EnterUser));
            string user = Console.ReadLine();
            Console.Write(CmLocalization.GetString(CmLocalization.Name.EnterPassword));
            string password = ConsoleUtils.ReadPassword();

            return DialogData.Success(
                new Credentials(new SEID(user, false, password), seidWorkingMode));
        }

        /// <summary>
        /// Runs in two phases. First the sign-in providers are fetched, then the chosen provider's
        /// OAuth sign-in runs. Each phase starts on a background worker and is polled here until
        /// its notification reports Finished. A failure in either phase, or no provider chosen,
        /// yields DialogData.Failure for the requested mode.
        /// </summary>
        static DialogData AskForBrowserBasedAuthCredentials(
            string server,
            SEIDWorkingMode workingMode,
            IPlasticWebRestApi restApi = null)
        {
            var getAuthProvidersNotification =
                new BrowserBasedAuthCredentials.GetAuthProvidersNotify();
            var progressControls =
                new BrowserBasedAuthCredentials.ProgressControls();

            // Registers the console timer builder before RunInThreadWaiter and
            // SignInForProviderInThreadWaiter are started below.
            ThreadWaiterBuilder.Initialize(new ConsoleTimerBuilder());

            // The same identifier is passed to both GetAuthProviders.Build and
            // GetCredentialsFromState.Build, so both phases work in one session.
            Guid sessionIdentifier = Guid.NewGuid();

            var getAuthProviders = GetAuthProviders.Build(
                server,
                sessionIdentifier,
                workingMode,
                restApi,
                new GetAuthProviders.GetOnPremSignInInfo());

            RunGetAuthProviders.RunInThreadWaiter(
                server,
                getAuthProviders,
                progressControls,
                getAuthProvidersNotification);

            // Busy-waits on the notification's volatile flag, which Success or Error sets from the
            // worker thread.
            while (!getAuthProvidersNotification.Finished())
            {
                Thread.Sleep(100);
            }

            if (getAuthProvidersNotification.Failed())
            {
                return DialogData.Failure(workingMode);
            }

            AuthProvider selectedProvider = ChooseProvider(server, getAuthProvidersNotification);

            if (selectedProvider == null)
                return DialogData.Failure(workingMode);

            // A basic on-premises provider skips the browser. The prompt switches to user and
            // password against the provider's own server, and the credentials carry UPWorkingMode
            // whatever mode was requested.
            if (selectedProvider.Type == AuthProvider.ProviderType.BasicOnPremise)
            {
                return AskForUserPasswordCredentials(
                    selectedProvider.Server,
                    SEIDWorkingMode.UPWorkingMode);
            }

            IGetCredentialsFromState getCredentialsFromState = GetCredentialsFromState.Build(
                server,
                sessionIdentifier,
                workingMode,
                restApi);

            var signInNotification =
                new BrowserBasedAuthCredentials.OAuthSignInNotify();

            var openBrowser = new BrowserBasedAuthCredentials.OpenBrowser();

            OAuthSignIn oAuthSignIn = new OAuthSignIn();
            oAuthSignIn.SignInForProviderInThreadWaiter(
                selectedProvider,
                string.Empty,
                progressControls,
                signInNotification,
                openBrowser,
                getCredentialsFromState);

            // Same polling as for providers. SignedInForCloud, SignedInForOnPremise or Cancel ends
            // the wait.
            while (!signInNotification.Finished())
            {
                Thread.Sleep(100);
            }

            return signInNotification.Failed() ?
                DialogData.Failure(workingMode) :
                DialogData.Success(signInNotification.Credentials);
        }

        /// <summary>
        /// With exactly one provider, that provider is returned without a prompt. Otherwise each
        /// provider is listed with a zero-based index, such as "0 - name", and the range 0 to
        /// count-1 is passed into the localized prompt as its two arguments.
        /// </summary>
        static AuthProvider ChooseProvider(
            string cloudServer,
            BrowserBasedAuthCredentials.GetAuthProvidersNotify notify)
        {
            IList<AuthProvider> providers = notify.Providers;

            if (providers.Count == 1)
                return providers[0];

            Console.WriteLine(
                CmLocalization.GetString(CmLocalization.Name.SelectSignInProvider),
                ResolveServer.ToDisplayString(cloudServer));

            int count = 0;
            foreach (AuthProvider provider in providers)
                Console.WriteLine("{0} - {1}", count++, provider.ProviderName);

            // Keeps asking until the input parses as an index in the range 0..Count-1 (for 3
            // providers the valid answers are 0, 1 and 2) or the input ends, which gives null.
            while (true)
            {
                Console.Write(
                    CmLocalization.GetString(CmLocalization.Name.SelectYourProviderToSignin),
                    0,
                    count - 1);

                string sResult = Console.ReadLine();

                // End of input gives null, which the caller turns into a failure.
                if (sResult == null)
                    return null;

                if (!int.TryParse(sResult, out int iResult))
                    continue;

                if (iResult < 0 || iResult >= providers.Count)
                    continue;

                return providers[iResult];
            }
        }

        /// <summary>
        /// Console-side implementations of the callbacks that the browser sign-in helpers report
        /// to.
        /// </summary>
        static class BrowserBasedAuthCredentials
        {
            internal class OpenBrowser :
                OAuthSignIn.IOpenBrowser
            {
                /// <summary>
                /// Prints the URL for the user to open by hand; no browser is launched here.
                /// </summary>
                void OAuthSignIn.IOpenBrowser.TryOpen(string url)
                {
                    Console.WriteLine(CmLocalization.GetString(
                        CmLocalization.Name.OpenThisUrlInYourBrowser));
                    Console.WriteLine(url);
                }
            }

            internal class GetAuthProvidersNotify :
                RunGetAuthProviders.INotify
            {
                internal IList<AuthProvider> Providers
                {
                    // Null until Success has run; the list is handed out read-only.
                    get { return mProviders != null ? mProviders.AsReadOnly() : null; }
                }

                internal bool Finished()
                {
                    return mFinished;
                }

                internal bool Failed()
                {
                    return mFailed;
                }

                void RunGetAuthProviders.INotify.Success(
                    string server, List<AuthProvider> authProviders)
                {
                    // The provider list is stored before the volatile write to mFinished, so a
                    // poller that sees Finished return true also sees the list.
                    mProviders = authProviders;
                    mFinished = true;
                }

                void RunGetAuthProviders.INotify.Error(string message)
                {
                    // The carriage return moves to the start of the progress line, so the red
                    // error is written over it.
                    Console.Write("\r");
                    ConsoleWithColor.WriteLine(message, ConsoleColor.Red);

                    // mFailed is set before mFinished, so a poller that sees Finished already sees
                    // Failed.
                    mFailed = true;
                    mFinished = true;
                }

                volatile bool mFinished = false;
                volatile bool mFailed = false;

                List<AuthProvider> mProviders;
            }

            internal class OAuthSignInNotify :
                OAuthSignIn.INotify
            {
                internal Credentials Credentials
                {
                    get { return mCredentials; }
                }

                internal bool Finished()
                {
                    return mFinished;
                }

                internal bool Failed()
                {
                    return mFailed;
                }

                void OAuthSignIn.INotify.SignedInForCloud(string authProviderName, Credentials credentials)
                {
                    // Credentials are stored before mFinished is set, for the same ordering reason
                    // as in GetAuthProvidersNotify.
                    mCredentials = credentials;
                    mFinished = true;
                }

                void OAuthSignIn.INotify.SignedInForOnPremise(
                    string server, string proxy, Credentials credentials)
                {
                    mCredentials = credentials;
                    mFinished = true;
                }

                void OAuthSignIn.INotify.Cancel(string errorMessage)
                {
                    Console.Write("\r");
                    ConsoleWithColor.WriteLine(errorMessage, ConsoleColor.Red);
                    mFailed = true;
                    mFinished = true;
                }

                volatile bool mFinished = false;
                volatile bool mFailed = false;

                Credentials mCredentials;
            }

            internal class ProgressControls :
                IAuthenticationProgressControls
            {
                void IAuthenticationProgressControls.ShowProgress(string message)
                {
                    // Blanks the whole current line with window-width spaces, then returns to its
                    // start to write the new message, so a shorter message leaves nothing of the
                    // previous one.
                    Console.Write("\r" + new string(' ', Console.WindowWidth));
                    Console.Write("\r {0}", message);
                }

                void IAuthenticationProgressControls.HideProgress()
                {
                    // Clears the line and leaves the cursor at its start for the next output.
                    Console.Write("\r" + new string(' ', Console.WindowWidth) + "\r");
                }
            }
        }

        class ConsoleTimerBuilder : IPlasticTimerBuilder
        {
            /// <summary>
            /// bModalMode is ignored, and ticks come every DEFAULT_TIMER_INTERVAL, which is 100 ms.
            /// </summary>
            IPlasticTimer IPlasticTimerBuilder.Get(
                bool bModalMode,
                ThreadWaiter.TimerTick timerTickDelegate)
            {
                return new ConsoleTimer(
                    DEFAULT_TIMER_INTERVAL,
                    timerTickDelegate);
            }

            IPlasticTimer IPlasticTimerBuilder.Get(
                bool bModalMode,
                int timerIntervalMilliseconds,
                ThreadWaiter.TimerTick timerTickDelegate)
            {
                return new ConsoleTimer(
                    timerIntervalMilliseconds,
                    timerTickDelegate);
            }

            const int DEFAULT_TIMER_INTERVAL = 100;
        }

        class ConsoleTimer : IPlasticTimer
        {
            public ConsoleTimer(
                int timerInterval,
                ThreadWaiter.TimerTick timerTickDelegate)
            {
                mTimerInterval = timerInterval;
                mTimerTickDelegate = timerTickDelegate;
            }

            /// <summary>
            /// Each Start creates a new System.Timers.Timer. Stop must follow a Start, because it
            /// works on the timer made there.
            /// </summary>
            void IPlasticTimer.Start()
            {
                mTimer = new System.Timers.Timer();
                mTimer.Interval = mTimerInterval;
                mTimer.Elapsed += OnTimerTick;
                mTimer.Start();
            }

            void IPlasticTimer.Stop()
            {
                mTimer.Stop();
                mTimer.Elapsed -= OnTimerTick;
                mTimer.Dispose();
            }

            /// <summary>
            /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the tick delegate
            /// runs off the thread that called Start.
            /// </summary>
            void OnTimerTick(object sender, System.Timers.ElapsedEventArgs e)
            {
                mTimerTickDelegate();
            }

            System.Timers.Timer mTimer;

            readonly int mTimerInterval;
            readonly ThreadWaiter.TimerTick mTimerTickDelegate;
        }

        static class ConsoleWithColor
        {
            internal static void WriteLine(string message, ConsoleColor color)
            {
                // The previous foreground color is restored after the line, so later output keeps
                // its color.
                ConsoleColor oldColor = Console.ForegroundColor;
                Console.ForegroundColor = color;
                Console.WriteLine(message);
                Console.ForegroundColor = oldColor;
            }
        }
    }
}
