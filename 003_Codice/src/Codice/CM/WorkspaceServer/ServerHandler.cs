/*
 * Builds one repository list from the servers that the known-server list returns. Each server is
 * queried in turn, and its entries are appended to a single shared result list. A server whose
 * query throws is logged and skipped, so one failing server does not stop the rest from being
 * listed. Each kept entry is tagged with the server it was read from. Get hands out one lazily
 * created instance.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.Client.Common.Servers;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.CM.WorkspaceServer
{
    public class ServerHandler : IServerHandler
    {
        public static ServerHandler Get()
        {
            if (mInstance == null)
                mInstance = new ServerHandler();

            return mInstance;
        }

        public List<RepositoryInfo> GetAllRepositories(bool bFilterDeleted)
        {
            List<RepositoryInfo> result = new List<RepositoryInfo>();

            List<string> servers = KnownServers.GetServersForRepositoryList(
                CmConnection.Get().GetWebRestApiInstance(),
                CmConnection.Get().GetProfileManager());

            foreach (string server in servers)
            {
                // Entries go into the list in server order, and nothing is de-duplicated across
                // servers.
                GetRepositoryList(server, bFilterDeleted, result);
            }

            return result;
        }

        void GetRepositoryList(string server, bool bFilterDeleted, List<RepositoryInfo> result)
        {
            IList repList = null;

            // On failure only the exception message is logged, repList stays null, and the method
            // returns with nothing added for this server.
            try
            {
                repList = CmConnection.Get().GetRepositoryHandler(server).GetRepositoryList(
                    RepositoryType.VCS);
            } 
            catch (System.Exception ex)
            {
                mLog.WarnFormat(
                    "The repository list of the '{0}' server cannot be obtained. Reason:{1}",
                    server, ex.Message);
            }

            if (repList == null)
                return;

            // The handler returns a non-generic IList, so foreach casts each element to
            // RepositoryInfo.
            foreach (RepositoryInfo repInfo in repList)
            {
                // When bFilterDeleted is false, deleted repositories are included as well.
                if (bFilterDeleted && RepositoryInfo.IsDeleted(repInfo))
                    continue;

                // This changes the returned entry itself, so later callers can tell which server
                // answered for it.
                repInfo.SetExplicitResolvedServer(server);

                result.Add(repInfo);
            }
        }

        static ServerHandler mInstance = null;

        static readonly ILog mLog = LogManager.GetLogger("ServerHandler");
    }
}
