/*
 * Sets and clears per-thread logging context properties, so each log line carries the caller,
 * repository and thread that produced it. The SetCallerInfo and SetRepId methods fill in the
 * caller details, and CleanCallerInfo blanks them again. The thread initialisers tag the thread
 * with a kind prefix and its managed id, and reset everything else.
 */
using System.Threading;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace PlasticPipe
{
    public static class LogInit
    {
        public static void SetCallerInfo(string organization, System.Guid trId, SEID user, string clientMachine)
        {
            LogManager.SetThreadContextProperty("Organization", organization);
            // A null user is logged as "UNKNOWN" instead of failing.
            LogManager.SetThreadContextProperty("UserId", user == null ? "UNKNOWN" : user.Data);
            LogManager.SetThreadContextProperty("ClientMachine", clientMachine);
            LogManager.SetThreadContextProperty("TransactionID", trId.ToString());
        }

        public static void CleanCallerInfo()
        {
            LogManager.SetThreadContextProperty("Organization", string.Empty);
            LogManager.SetThreadContextProperty("UserId", string.Empty);
            LogManager.SetThreadContextProperty("ClientMachine", string.Empty);
            LogManager.SetThreadContextProperty("TransactionID", string.Empty);
            LogManager.SetThreadContextProperty("RepId", string.Empty);
        }

        public static void SetRepId(Codice.CM.Common.RepId repId)
        {
            // The Invalid id is written as an empty string, so it shows the same as a cleared
            // RepId.
            LogManager.SetThreadContextProperty("RepId",
                repId.Equals(Codice.CM.Common.RepId.Invalid) ? string.Empty : repId.ToString());
        }

        internal static void InitLogForWorkerThread()
        {
            InitLogJustWithThId("W-");
        }

        internal static void InitLogForConnectionCollectorThread()
        {
            InitLogJustWithThId("ConnCollector-");
        }

        internal static void InitLogForNetworkThread()
        {
            InitLogJustWithThId("NetworkThread-");
        }

        internal static void InitLogForReceiveAsyncThread()
        {
            InitLogJustWithThId("A-");
        }

        internal static void InitLogForSocketAcceptThread()
        {
            InitLogJustWithThId("S-");
        }

        internal static void InitLogForUdtServerThread()
        {
            InitLogJustWithThId("Udt-");
        }

        /// <summary>
        /// Sets ThreadId to the prefix plus the managed thread id, for example "W-12" for thread 12
        /// from InitLogForWorkerThread. It also blanks the request, caller and repository
        /// properties, so no value set earlier on this thread appears in its log entries.
        /// </summary>
        private static void InitLogJustWithThId(string thIdPrefix)
        {
            LogManager.SetThreadContextProperty("ThreadId", thIdPrefix + Thread.CurrentThread.ManagedThreadId.ToString());
            LogManager.SetThreadContextProperty("RequestId", string.Empty);
            LogManager.SetThreadContextProperty("Organization", string.Empty);
            LogManager.SetThreadContextProperty("UserId", string.Empty);
            LogManager.SetThreadContextProperty("ClientMachine", string.Empty);
            LogManager.SetThreadContextProperty("TransactionID", string.Empty);
            LogManager.SetThreadContextProperty("RepId", string.Empty);
        }
    }
}
