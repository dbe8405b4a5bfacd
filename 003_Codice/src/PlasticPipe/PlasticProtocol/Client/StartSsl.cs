/*
 * Upgrades an open stream to SSL for a given server and turns I/O failures during negotiation into
 * a StartSslException that names the server.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.LogWrapper;

using PlasticPipe.Client;

namespace PlasticPipe.PlasticProtocol.Client
{
    public static class StartSsl
    {
        public class StartSslException : Exception
        {
            /// <summary>
            /// Kept on the exception so handlers can tell which server failed without parsing the
            /// message.
            /// </summary>
            public PlasticServer Server;

            public StartSslException(
                PlasticServer server,
                Exception e)
                : base(string.Format(
                    "SSL negotiation with server {0} failed. {1}",
                    server.OriginalUrl, e.Message), e)
            {
                Server = server;
            }
        }

        internal static Stream Start(
            PlasticServer server,
            Stream st,
            bool bCheckCertificateRevocation)
        {
            try
            {
                // Negotiates against the server's host name and passes leaveStreamOpen as true.
                return ConnectClientSsl.Connect(st,
                    server.Host, leaveStreamOpen:true, bCheckCertificateRevocation);
            }
            catch (CmServerCertificateException)
            {
                // Certificate errors are rethrown unchanged, so callers can handle them apart from
                // general negotiation failures. Any exception type not caught here also propagates
                // unchanged.
                throw;
            }
            catch (IOException e)
            {
                // The error is logged before it is wrapped, and the original IOException is kept
                // as the inner exception.
                mLog.ErrorFormat("Error happened trying to SSL to {0}. {1}",
                    server.OriginalUrl, e.Message);

                throw new StartSslException(server, e);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
    }
}
