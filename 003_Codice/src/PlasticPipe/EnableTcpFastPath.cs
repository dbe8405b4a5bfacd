/*
 * Tries to switch a socket to the fast loopback path on Windows only. After one failure, a static
 * flag stops every later attempt for all sockets, and the error is logged instead of thrown.
 */
using System;
using System.IO;
using System.Net.Sockets;

using Codice.LogWrapper;
using Codice.Utils;

namespace PlasticPipe
{
    public static class EnableTcpFastPath
    {
        //   http://blogs.msdn.com/b/wndp/archive/2006/09/27/tcp-loopback-faster-than-named-pipes.aspx

        private static bool mbDontTryToEnableAgain = false;

        public static void Enable(Socket s)
        {
            if (!PlatformIdentifier.IsWindows())
                return;

            if (mbDontTryToEnableAgain)
                return;

            // SIO_LOOPBACK_FAST_PATH

            // enable fast loopback (big perf boost for localhost)
            int loopbackValue = 1;
            // The option value is the integer 1, sent as its 4 bytes. No output buffer is
            // requested.
            byte[] inValue = BitConverter.GetBytes(loopbackValue);
            try
            {
                s.IOControl(-1744830448, inValue, null);
                mLog.Info("Tcp Fast Path enabled");
            }
            catch (SystemException e)
            {
                // Only SystemException is caught; the flag then stops the call from being repeated
                // on every socket.
                mbDontTryToEnableAgain = true;
                mLog.ErrorFormat("Setting Loopback Fast Path Failed. {0}", e.Message);
            }
        }

        private static readonly ILog mLog = LogManager.GetLogger("networkserver");
    }
}
