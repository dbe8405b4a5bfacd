/*
 * Holds the configured server aliases and the subset currently in use. GetAlias and GetActiveAlias
 * scan their lists in order and return the first entry whose Server equals the given server, or
 * null if none does. ActivateAlias and DeactivateAlias log the change and edit the active list
 * without locking.
 */
using System.Collections.Generic;

using PlasticPipe;

namespace Codice.Client.Common.Connection.ServerAlias
{
    public class ServerAliases
    {
        public static ServerAliases Create(List<ServerAlias> aliases)
        {
            ServerAliases result = new ServerAliases();
            // Stores the given list reference itself, so it replaces the empty default list.
            result.mAliases = aliases;
            return result;
        }

        internal ServerAlias GetAlias(PlasticServer s)
        {
            foreach (ServerAlias sa in mAliases)
                if (sa.Server.EqualsTo(s))
                    return sa;

            return null;
        }

        internal ServerAlias GetActiveAlias(PlasticServer s)
        {
            foreach (ServerAlias sa in mActiveAliases)
                if (sa.Server.EqualsTo(s))
                    return sa;

            return null;
        }

        /// <summary>
        /// Duplicates are not checked here, and List.Remove in DeactivateAlias drops only the first
        /// matching occurrence.
        /// </summary>
        internal void ActivateAlias(ServerAlias alias)
        {
            mActiveAliases.Add(alias);
            mLog.InfoFormat("Activating alias {0} -> {1}",
                alias.Server.GetString(),
                alias.Alias.ToString());
        }

        internal void DeactivateAlias(ServerAlias alias)
        {
            mLog.InfoFormat("Deactivating alias {0} -> {1}",
                alias.Server.GetString(), 
                alias.Alias.ToString());

            mActiveAliases.Remove(alias);
        }

        internal List<ServerAlias> mAliases = new List<ServerAlias>();
        internal List<ServerAlias> mActiveAliases = new List<ServerAlias>();

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("CmProxy");
    }

    public class ServerAlias
    {
        internal PlasticServer Server;
        internal PlasticServer Alias;

        public ServerAlias(PlasticServer server, PlasticServer alias)
        {
            Server = server;
            Alias = alias;
        }
    }
}
