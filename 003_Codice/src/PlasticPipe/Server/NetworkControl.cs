using System;
using System.Collections.Generic;

using Codice.LogWrapper;

using PlasticPipe.Client;
using PlasticPipe.Certificates;

namespace PlasticPipe.Server
{
    /// <summary>
    /// Global registry of listeners, so the whole server can stop accepting, resume accepting, or
    /// shut down at once.
    /// </summary>
    public static class NetworkControl
    {
        public static void PauseNetwork()
        {
            lock (mNetworkControllers)
                foreach (INetworkControl nc in mNetworkControllers)
                    nc.PauseAccept();

            // Note: The connections are closed in a second loop to minimize race conditions:
            //       There could be a client that is accepted while the other networkControls
            //       are paused but not closed yet. If all the network controls are paused and
            //       the connections are closed at the same time, this race condition can't
            //       happen.

            ConnectionFromClientList.CloseAll();
        }

        public static void PauseAccept()
        {
            lock (mNetworkControllers)
                foreach (INetworkControl nc in mNetworkControllers)
                    nc.PauseAccept();
        }

        public static void RestartNetwork()
        {
            lock (mNetworkControllers)
                foreach (INetworkControl nc in mNetworkControllers)
                    nc.RestartAccept();
        }

        public static void StopNetwork()
        {
            lock (mNetworkControllers)
            {
                foreach (INetworkControl nc in mNetworkControllers)
                    nc.Stop();

                // Cleared so a later Register starts from an empty set and stopped listeners are
                // not restarted.
                mNetworkControllers.Clear();
            }

            // Each shutdown step has its own try block, so a failure in one step is logged and the
            // remaining steps still run.
            try
            {
                WorkerThreadPool.Stop();
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error trying to stop thread pool. {0}", e.Message);
                mLog.Debug(e.StackTrace);
            }

            try
            {
                NetworkThread.Stop();
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error trying to stop network thread. {0}", e.Message);
            }

            try
            {
                ClientConnectionPool.Shutdown();
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error trying to stop client connection pool. {0}", e.Message);
                mLog.Debug(e.StackTrace);
            }
        }

        internal static void Register(INetworkControl networkPause)
        {
            lock (mNetworkControllers)
                mNetworkControllers.Add(networkPause);
        }

        static List<INetworkControl> mNetworkControllers = new List<INetworkControl>();
        static readonly ILog mLog = LogManager.GetLogger("Channel");
    }
}
