// STAND-IN: the cloud-drive data of the stand-in repository server (stubs/RepositoryServer): who
// each cloud workspace (a WorkspaceStorage repository) is shared with.
using System.Collections.Generic;

using Codice.CM.Common.Workspaces;

namespace Stubs.RepositoryServer
{
    public partial class Store
    {
        public readonly List<WorkspaceShareInfo> WorkspaceShares = new List<WorkspaceShareInfo>();
    }
}
