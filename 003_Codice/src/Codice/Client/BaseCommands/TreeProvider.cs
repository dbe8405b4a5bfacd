/*
 * Fetches a changeset tree by looking up the named server's item handler on the shared connection
 * and forwarding the remaining arguments.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class TreeProvider : FastUpdateCmdImpl.ITreeProvider
    {
        public TreeNode GetChangesetTree(
            string serverName, RepId repId, long csetNumber, string cmpath, TreeOptions options)
        {
            return CmConnection.Get().GetItemHandler(serverName).GetChangesetTree(
                repId, csetNumber, cmpath, options);
        }
    }
}
