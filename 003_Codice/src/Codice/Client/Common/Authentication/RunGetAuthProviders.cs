/*
 * Loads the sign-in providers through any IGetAuthProviders strategy on a modal thread waiter and
 * hands them to INotify sorted. Any exception from Get, including the no-providers error the cloud
 * strategy throws, reaches notify.Error as its message only. The comparer orders options by kind
 * first, then by name.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common.Threading;

namespace Codice.Client.Common.Authentication
{
    public static class RunGetAuthProviders
    {
        public interface INotify
        {
            void Success(string server, List<AuthProvider> authProviders);
            void Error(string message);
        }

        public static void RunInThreadWaiter(
            string server,
            IGetAuthProviders getProviders,
            IAuthenticationProgressControls progressControls,
            INotify notify)
        {
            progressControls.ShowProgress(
                ClientCommonLocalization.GetString(
                    ClientCommonLocalization.Name.GettingSSOProviders));

            List<AuthProvider> authProviders = null;

            IThreadWaiter waiter = ThreadWaiter.GetModalWaiter();

            waiter.Execute(
                delegate
                {
                    authProviders = getProviders.Get();
                },
                delegate
                {
                    progressControls.HideProgress();

                    if (waiter.Exception != null)
                    {
                        notify.Error(waiter.Exception.Message);
                        return;
                    }

                    // Sorts the list in place after a successful Get, so Success receives the
                    // ordered list.
                    authProviders.Sort(AuthProviderComparer.Instance);

                    notify.Success(server, authProviders);
                });
        }

        class AuthProviderComparer : IComparer<AuthProvider>
        {
            AuthProviderComparer()
            {
            }

            /// <summary>
            /// Lower values sort first. Kinds with no case of their own, such as BasicOnPremise,
            /// share the last place.
            /// </summary>
            static int GetPriority(AuthProvider.ProviderType type)
            {
                switch (type)
                {
                    case AuthProvider.ProviderType.OpenID:
                        return 0;
                    case AuthProvider.ProviderType.SSO:
                        return 1;
                    case AuthProvider.ProviderType.UnityId:
                        return 2;
                    case AuthProvider.ProviderType.Google:
                        return 3;
                    case AuthProvider.ProviderType.Email:
                        return 4;
                    default:
                        return 5;
                }
            }

            /// <summary>
            /// Identical references compare equal, and null sorts before any provider. Otherwise
            /// priority decides, and ties fall back to an ordinal, case-insensitive name
            /// comparison. Example: Email "a", Google "z" and SSO "m" sort as SSO m, Google z,
            /// Email a.
            /// </summary>
            public int Compare(AuthProvider x, AuthProvider y)
            {
                if (x == y)
                    return 0;

                if (x == null)
                    return -1;

                if (y == null)
                    return 1;

                int priorityResult = GetPriority(x.Type).CompareTo(GetPriority(y.Type));

                if (priorityResult != 0)
                    return priorityResult;

                return string.Compare(
                    x.ProviderName,
                    y.ProviderName,
                    StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Single shared instance; the private constructor keeps any other instance from being
            /// made.
            /// </summary>
            internal static readonly IComparer<AuthProvider> Instance = new AuthProviderComparer();
        }
    }
}
