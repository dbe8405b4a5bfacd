/*
 * Decides whether an exception is a socket failure by checking the exception itself and then its
 * direct inner exception only. From the socket error code it also decides whether the host should
 * be treated as unreachable.
 */
using System;
using System.Net.Sockets;

namespace Codice.Utils
{
    public class CmSocketError
    {
        public static bool IsSocketException(Exception e)
        {
            return GetSocketException(e) != null;
        }

        /// <summary>
        /// Searches only one level deep, so a SocketException wrapped two levels down yields null.
        /// </summary>
        static SocketException GetSocketException(Exception e)
        {
            SocketException socketException = e as SocketException;

            if (socketException != null)
                return socketException;

            SocketException innerSocketException = e.InnerException as SocketException;
            if (innerSocketException != null)
                return innerSocketException;

            return null;
        }

        public static bool IsUnreachableServerError(Exception ex)
        {
            SocketException socketException = GetSocketException(ex);

            if (socketException == null)
                return false;

            return IsHostUnreachableSocketError(socketException.SocketErrorCode);
        }

        public static bool IsHostUnreachableSocketError(SocketError error)
        {
            switch (error)
            {
                // Timeouts, refused connections and name-resolution failures such as HostNotFound,
                // TryAgain and NoData all count as unreachable; any other code, for example
                // ConnectionReset, gives false.
                case SocketError.NetworkUnreachable:
                case SocketError.TimedOut:
                case SocketError.ConnectionRefused:
                case SocketError.HostDown:
                case SocketError.HostUnreachable:
                case SocketError.HostNotFound:
                case SocketError.TryAgain:
                case SocketError.NoData:
                    return true;
            }

            return false;
        }
    }
}
