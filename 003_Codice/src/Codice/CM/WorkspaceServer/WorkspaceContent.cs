/*
 * Holds a loaded workspace tree, its changed tree and the changeset id it was loaded from.
 */
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;

namespace Codice.CM.WorkspaceServer
{
    public class WorkspaceContent
    {
        public WorkspaceTreeNode WkTree;
        public TreeChangedNode ChgTree;
        public long LoadedChangesetId;
    }
}
