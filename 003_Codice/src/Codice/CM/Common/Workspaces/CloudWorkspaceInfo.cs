/*
 * Describes one cloud workspace: its repository, its Belbenex connections, its shares and whether
 * the user may administer shares, which is false by default.
 */
using System.Collections.Generic;

using Codice.CM.Common.Partial;

namespace Codice.CM.Common.Workspaces
{
    public class CloudWorkspaceInfo
    {
        public CloudWorkspaceInfo() { }

        public RepositoryInfo WorkspaceRepository;
        public List<BelbenexConnectionInfo> BelbenexConnections;
        public List<WorkspaceShareInfo> Shares;
        public bool IsUserAllowedToAdminShares = false;
    }
}
