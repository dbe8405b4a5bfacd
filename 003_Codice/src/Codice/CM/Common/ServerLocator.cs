using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// This is a singleton.
    /// Its function is to determine if a server is valid, if two servers
    /// are the same, get the server ID and give the default server.
    ///
    /// This feature is specially useful for multiple cloud servers, where
    /// the client cannot have all server information stored in a Settings
    /// file because some servers are detected dynamically.
    ///
    /// If no Init is called, IsSameServer will return false always and
    /// GetDefaultServer will return null
    /// </summary>
    public class ServerLocator
    {
        /// <summary>
        /// Before this is called, AreSameServer falls back to a case-insensitive string comparison
        /// and GetServerId returns a new random Guid on each call.
        /// </summary>
        public void Init(IIsSameServer srv, IGetDefaultServer def)
        {
            mIsSameServer = srv;
            mDefaultServer = def;
        }

        /// <summary>
        /// Lazy creation with no locking, so concurrent first calls can create more than one
        /// instance.
        /// </summary>
        public static ServerLocator Get()
        {
            if (mInstance == null)
                mInstance = new ServerLocator();

            return mInstance;
        }

        public bool IsSameServer(string server)
        {
            if (mIsSameServer == null)
                return false;

            return mIsSameServer.IsSameServer(server);
        }

        public bool AreSameServer(string serverA, string serverB)
        {
            if (mIsSameServer == null)
                return string.Equals(serverA, serverB, StringComparison.OrdinalIgnoreCase);

            return mIsSameServer.AreSameServer(serverA, serverB);
        }

        public Guid GetServerId(string server)
        {
            // Without a resolver, two calls for the same server return different ids.
            if (mIsSameServer == null)
                return Guid.NewGuid();

            return mIsSameServer.GetServerId(server);
        }

        public string GetDefaultServer()
        {
            if (mDefaultServer == null)
                return null;

            return mDefaultServer.GetDefaultServer();
        }

        IIsSameServer mIsSameServer = null;
        IGetDefaultServer mDefaultServer = null;

        static ServerLocator mInstance;
    }
}
