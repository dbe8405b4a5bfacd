/*
 * Chooses the SSL/TLS protocol set for secure connections: TLS 1.0 to 1.2 everywhere, plus TLS 1.3
 * on any non-Windows platform and on Windows builds high enough to support it. The result is
 * stored in a static field and reused on later reads.
 */
using System;
using System.Security.Authentication;

using Codice.LogWrapper;

namespace PlasticPipe
{
    internal static class EnableSslProtocols
    {
        internal static SslProtocols All
        {
            get
            {
                // Cache as calling Environment.OSVersion is an expensive operation
                if (mInitializedProtocols != SslProtocols.None)
                    return mInitializedProtocols;

                OperatingSystem operatingSystem = Environment.OSVersion;

                if (operatingSystem.Platform != PlatformID.Win32NT)
                {
                    mInitializedProtocols =
                        AllTlsExcept13 | SslProtocols.Tls13;

                    return mInitializedProtocols;
                }

                mInitializedProtocols = AllTlsExcept13;

                // Together, the two tests accept any build at or above the server minimum. Build
                // 20348 or 22000 gets TLS 1.3, while build 19045 stays on TLS 1.0 to 1.2.
                if (operatingSystem.Version.Build >= WINDOWS_11_MIN_BUILD_NUMBER ||
                    (operatingSystem.Version.Build >= WINDOWS_SERVER_2022_MIN_BUILD_NUMBER &&
                     operatingSystem.Version.Build < WINDOWS_11_MIN_BUILD_NUMBER))
                {
                    mLog.InfoFormat(
                        "Detected Windows build number {0}, enabling TLS1.3",
                        operatingSystem.Version.Build);

                    mInitializedProtocols |= SslProtocols.Tls13;
                }

                return mInitializedProtocols;
            }
        }

        // TLS 1.3 is available on Windows 11 (WINDOWS_11_MIN_BUILD_NUMBER)
        // and WindowsServer 2022 (WINDOWS_SERVER_2022_MIN_BUILD_NUMBER)
        private const int WINDOWS_11_MIN_BUILD_NUMBER = 22000;
        private const int WINDOWS_SERVER_2022_MIN_BUILD_NUMBER = 20348;

        // SslProtocols.All is marked as obsolete, so we exclude TLS 1.3 here if we want to continue using it
        private static readonly SslProtocols AllTlsExcept13 = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
        private static SslProtocols mInitializedProtocols = SslProtocols.None;
        private static readonly ILog mLog = LogManager.GetLogger("EnableSslProtocols");
    }
}
