/*
 * Bundles a tree with the changeset id and root repository info it belongs to.
 */
using Codice.CM.Common.Tree;

namespace Codice.Client.Common.GameUI
{
    public class GameUITreeContent
    {
        public TreeNode Tree;
        public long ChangesetId;
        public Codice.CM.Common.RepositoryInfo RootRepInfo;
    }
}
