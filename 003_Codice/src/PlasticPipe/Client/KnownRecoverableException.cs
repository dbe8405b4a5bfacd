/*
 * Wraps failures that are recognised as safe to retry, so that InvokeMethodRetry can accept them
 * by type alone. Only one pattern is recognised: an SSL read that hits end-of-stream because the
 * server closed the socket. The checks run from cheapest to most costly, and each one can reject
 * the exception before the stack trace is parsed.
 */
using System;

namespace PlasticPipe.Client
{
    public class KnownRecoverableException : Exception
    {
        public KnownRecoverableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Returns true with the wrapper in the out parameter when the pattern matches, and false
        /// with null otherwise.
        /// </summary>
        public static bool IsKnownRecoverableException(
            Exception ex,
            PlasticPipe.PlasticProtocol.Client.ClientTransport.IPlasticProtocolClientConnection conn,
            out KnownRecoverableException recoverableException)
        {
            if (IsEofInEnsureFullTlsFrameAsyncException(
                ex,
                conn,
                out recoverableException))
                return true;

            return false;
        }

        static bool IsEofInEnsureFullTlsFrameAsyncException(
            Exception ex,
            PlasticPipe.PlasticProtocol.Client.ClientTransport.IPlasticProtocolClientConnection conn,
            out KnownRecoverableException eofEnsuringFullTlsFrameRecoverableException)
        {
            // Assigned first so every early return leaves the out parameter null.
            eofEnsuringFullTlsFrameRecoverableException = null;

            System.IO.IOException ioException = ex as System.IO.IOException;

            if (ioException == null)
                return false;

            // A wrapped inner exception means some other cause, so only a bare IOException raised
            // by System.Net.Security qualifies.
            if (ioException.InnerException != null)
                return false;

            if (ioException.Source != "System.Net.Security")
                return false;

            // The connection's reader must have an SslStream in its stream stack, and the
            // connection must no longer be alive, which confirms that the socket was closed.
            if (!StreamStack.ContainsSslStream(conn.GetReader()))
                return false;

            if (conn.IsAlive())
                return false;

            // The first line of the stack trace is the innermost frame, so the check requires the
            // exception to have been thrown inside SslStream.EnsureFullTlsFrameAsync itself.
            string[] stackTrace = ex.StackTrace.Split(new char[] { '\n', '\r' });

            if (!stackTrace[0].Contains(
                "System.Net.Security.SslStream.EnsureFullTlsFrameAsync"))
                return false;

            eofEnsuringFullTlsFrameRecoverableException =
                new KnownRecoverableException("The error happened in the SslStream "
                + "because the server shut down the socket, the error is well known and "
                + "can be retried if needed",
                    ex);

            return true;
        }
    }
}
