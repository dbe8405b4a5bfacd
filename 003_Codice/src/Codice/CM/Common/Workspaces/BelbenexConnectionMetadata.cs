/*
 * Mutable metadata of a Belbenex connection. It holds the server, repository, target and target
 * type, the loaded changeset and the workspace type, along with the workspace tree, its changed
 * nodes and the list of fully checked directories.
 */
using System.Collections.Generic;

using Codice.CM.Common.Partial;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Workspaces
{
    public class BelbenexConnectionMetadata
    {
        public int Id;
        public string Server;
        public RepId RepositoryId;
        public int TargetId;
        public BelbenexConnectionTargetType TargetType;
        public int LoadedChangesetId;
        public BelbenexConnectionWorkspaceType WorkspaceType;
        public TreeNode WorkspaceTree;
        public WorkspaceTreeChangedNode ChangedTree;
        public List<FullyCheckedDirectory> FullyCheckedDirectories;

        public BelbenexConnectionMetadata() { }
    }
}
