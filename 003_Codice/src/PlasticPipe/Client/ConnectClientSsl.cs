using System;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;

using Codice.CM.Common;
using Codice.LogWrapper;

using PlasticPipe.Client;
using PlasticPipe.Certificates;

namespace PlasticPipe.Client
{
    static class ConnectClientSsl
    {
        static ILog mLog = Codice.LogWrapper.LogManager.GetLogger("ConnectClientSsl");

        /// <summary>
        /// Wraps the stream in TLS against connectionHostname; any validation failure is handed to
        /// validator.CertificateValidation.
        /// </summary>
        static internal Stream Connect(
            Stream stream, string connectionHostname,
            bool leaveStreamOpen, bool bCheckCertificateRevocation)
        {
            SslCertificateValidator validator =
                new SslCertificateValidator(connectionHostname);

            SslStream sslStream = new SslStream(
                stream, leaveStreamOpen,
                new RemoteCertificateValidationCallback(
                    validator.CertificateValidation));

            try
            {
                // A null client certificate collection means no client certificate is offered;
                // bCheckCertificateRevocation is passed through to the revocation check.
                sslStream.AuthenticateAsClient(
                    connectionHostname,
                    null,
                    EnableSslProtocols.All,
                    bCheckCertificateRevocation);

                mLog.DebugFormat("Negotiated SSL connection using protocol {0}",
                    sslStream.SslProtocol);
            }
            catch (Exception e)
            {
                mLog.DebugFormat("Connect exception: {0}. Message: {1}",
                    e.GetType(), e.Message);

                // AuthenticationException Indicates that the certificate was rejected.
                // IOException Indicates that the connection to the SSL server was closed by the remote host.
                if (!(e is AuthenticationException || e is IOException))
                    throw;

                // Once the certificate UI has been initialized, the original exception is rethrown
                // instead of being turned into a certificate exception.
                if (CertificateUi.IsInitialized)
                    throw;

                // If the Certificate Validator returned false but the
                // certificate was obtained, show the GUI anyway.
                // This can happen if SslProtocol is not matched by the server
                PlasticCertInfo certInfo = validator.GetNotValidatedCertInfo();

                if (certInfo == null)
                    throw;

                // Turns the failure into a certificate exception carrying the captured
                // certificate, so it can be shown to the user.
                throw new CmServerCertificateException(
                    certInfo, e.Message);
            }

            return sslStream;
        }
    }
}
