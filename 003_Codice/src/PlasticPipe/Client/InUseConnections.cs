/*
 * Tracks the client connections currently open, so that a shutdown can close all of them. Add and
 * Remove keep the list under mLock. Shutdown turns the tracker off for good: it takes a snapshot
 * of the list, empties it, and closes each connection outside the lock. Any Add after that closes
 * the incoming connection and throws.
 */
using System.Collections.Generic;
using Codice.LogWrapper;

namespace PlasticPipe.Client
{
    public class InUseConnections
    {
        public bool HasConnections
        {
            get
            {
                lock (mLock)
                    return mConnections.Count > 0;
            }
        }

        public int Count
        {
            get
            {
                lock (mLock)
                    return mConnections.Count;
            }
        }

        /// <summary>
        /// Null is ignored. A connection that is already tracked is not added twice, because the
        /// list is checked before adding.
        /// </summary>
        public void Add(IClientConnection connection)
        {
            if (connection == null)
                return;

            lock (mLock)
            {
                // The connection is closed before throwing, so a caller that only catches the
                // exception does not leak it.
                if (mIsShutDown)
                {
                    connection.Close();
                    throw new System.ObjectDisposedException(
                        "InUseConnections",
                        "Cannot open new connections during shutdown");
                }

                if (!mConnections.Contains(connection))
                {
                    mConnections.Add(connection);
                }
            }
        }

        public bool Remove(IClientConnection connection)
        {
            if (connection == null)
                return false;

            lock (mLock)
                return mConnections.Remove(connection);
        }

        public void Shutdown()
        {
            // Set before taking the lock, so concurrent Add calls start rejecting connections
            // while the list is being drained; it is never reset.
            mIsShutDown = true;

            List<IClientConnection> pendingToClose;
            lock (mLock)
            {
                if (mConnections.Count == 0)
                    return;

                // The list is copied and cleared under the lock, but connections are closed
                // outside it, so a slow Close does not block Add or Remove.
                pendingToClose = new List<IClientConnection>(mConnections);
                mConnections.Clear();
            }

            foreach (IClientConnection pendingConnection in pendingToClose)
            {
                try
                {
                    // A failure closing one connection is logged and does not stop the others from
                    // being closed.
                    pendingConnection.Close();
                }
                catch (System.Exception ex)
                {
                    mLog.ErrorFormat("Error closing connection during shutdown. {0}",
                        ex.Message);
                }
            }
        }

        readonly object mLock = new object();
        readonly List<IClientConnection> mConnections = new List<IClientConnection>();
        volatile bool mIsShutDown = false;

        static readonly ILog mLog = LogManager.GetLogger("InUseConnections");
    }
}
