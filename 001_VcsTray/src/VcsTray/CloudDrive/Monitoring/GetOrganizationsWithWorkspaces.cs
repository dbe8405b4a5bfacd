/*
 * Builds a sorted list of display names for the servers that hold at least one cloud drive
 * workspace, read from the shared server index.
 */
using Codice.Client.Common;
using Codice.Client.Common.WebApi.Responses;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace VcsTray.CloudDrive.Monitoring;

internal class GetOrganizationsWithWorkspaces
{
    internal static List<string> Get(
       ConcurrentDictionary<string, WorkspacesServerInfo> indexedServersInfo)
    {
        // Returns an empty list without building a query when no server is indexed.
        if (indexedServersInfo.Count == 0)
            return new List<string>(0);

        // Servers with no workspaces are dropped, and the rest are sorted by display string with
        // the default string comparer. For example, two servers with workspaces, shown as "b" and
        // "a", give ["a", "b"].
        return indexedServersInfo.Values
            .Where(serverInfo => serverInfo.WorkspacesByRepId.Count > 0)
            .Select(serverInfo => ResolveServer.ToDisplayString(serverInfo.Server))
            .OrderBy(displayServer => displayServer)
            .ToList();
    }
}
