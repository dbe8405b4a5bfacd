/*
 * Classifies an exception as a sign that the remote side does not support a requested method. A
 * CmException is ruled out first. Otherwise the exception counts when it is a method-not-found or
 * method-version exception, an IOException whose message is exactly "End of file", or an
 * IOException wrapping a SocketException with ConnectionReset.
 */
using System;
using System.IO;
using System.Net.Sockets;

using Codice.CM.Common;

using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace Codice.Client.Common
{
    public static class NotSupportedMethod
    {
        public static bool IsNotSupportedMethodError(Exception ex)
        {
            if (ex is CmException)
                return false;

            return IsPlasticPipeNotSupportedMethodException(ex);
        }

        /// <summary>
        /// A narrower check that matches only the version exception, not a missing method or a
        /// dropped connection.
        /// </summary>
        public static bool IsPlasticPipeNotSupportedMethodVersionException(
            Exception ex)
        {
            return ex is MethodVersionNotSupportedException;
        }

        static bool IsPlasticPipeNotSupportedMethodException(Exception ex)
        {
            if (ex is MethodNotFoundException)
                return true;

            if (ex is MethodVersionNotSupportedException)
                return true;

            if (!(ex is IOException))
                return false;

            if (ex.Message == "End of file")
                return true;

            if (ex.InnerException == null)
                return false;

            if (!(ex.InnerException is SocketException))
                return false;

            return ((SocketException)ex.InnerException).SocketErrorCode == SocketError.ConnectionReset;
        }
    }
}
