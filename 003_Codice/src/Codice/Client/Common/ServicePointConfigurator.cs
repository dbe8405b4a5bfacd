/*
 * Sets process-wide ServicePointManager defaults. It turns off Nagle and Expect 100-continue,
 * raises the connection limit to 500 on Windows and Mac only, adds TLS 1.1 and 1.2 to the
 * protocols already enabled, and installs a certificate validation callback.
 */
using System.Net;

using Codice.Utils;

namespace Codice.Client.Common
{
    public static class ServicePointConfigurator
    {
        public static void ConfigureServicePoint()
        {
            ServicePointManager.UseNagleAlgorithm = false;
            ServicePointManager.Expect100Continue = false;

            if (PlatformIdentifier.IsWindows() || PlatformIdentifier.IsMac())
            {
                ServicePointManager.DefaultConnectionLimit = 500;
            }

            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 |
                                                    SecurityProtocolType.Tls12;

            ServicePointManager.ServerCertificateValidationCallback =
                ServerCertificateValidationCallback.CertificateValidation;
        }
    }
}
