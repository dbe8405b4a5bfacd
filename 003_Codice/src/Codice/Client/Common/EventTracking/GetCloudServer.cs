/*
 * Decides whether a list of server strings all name one and the same cloud server, and returns
 * that parsed server or null.
 */
using System.Collections.Generic;
using PlasticPipe;

namespace Codice.Client.Common.EventTracking
{
    public static class GetCloudServer
    {
        public static PlasticServer IfUnique(
            List<string> replSourceServers,
            BuildPlasticServer buildPlasticServer)
        {
            if (replSourceServers == null || replSourceServers.Count == 0)
                return null;

            string firstServer = replSourceServers[0];
            PlasticServer cloudServerCandidate = buildPlasticServer.FromString(firstServer);

            // The first entry sets the candidate. If it is invalid or not a cloud server, the
            // whole list is rejected.
            if (cloudServerCandidate == PlasticServer.Invalid || !cloudServerCandidate.IsCloud)
                return null;

            // The loop also checks the first entry, which matches itself. Any entry that differs
            // ends the search with null.
            foreach (string server in replSourceServers)
            {
                if (!cloudServerCandidate.EqualsTo(buildPlasticServer.FromString(server)))
                {
                    return null;
                }
            }

            return cloudServerCandidate;
        }
    }
}
