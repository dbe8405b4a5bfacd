/*
 * Supplies the revert calculator's xlink lookups from process-wide services. It converts an xlink
 * through the shared xlink resolver, resolves repository info from the xlink's repository spec,
 * and fetches the xlink's changeset tree from its server.
 */
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Revert
{
    internal class RevertInfoXlinkResolver : RevertInfoCalculator.IXlinkResolver
    {
        ClientXlink RevertInfoCalculator.IXlinkResolver.GetClientXlink(
            Xlink xlink,
            RepositorySpec parentRepSpec)
        {
            return XlinkResolver.Get().ConvertXlinkToClientXlink(xlink, parentRepSpec);
        }

        RepositoryInfo RevertInfoCalculator.IXlinkResolver.GetRepositoryInfo(
            ClientXlink clientXlink)
        {
            return RepositorySpecResolverProvider.Get().GetRepInfo(clientXlink.RepSpec);
        }

        TreeNode RevertInfoCalculator.IXlinkResolver.GetXlinkTree(
            RepositoryInfo repInfo, ClientXlink clientXlink)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            // Loads the full recursive tree under the xlink root at the xlink's changeset. A null
            // result raises a client exception naming the root, changeset, repository and server,
            // so this method never returns null.
            TreeNode tree = itemHandler.GetChangesetTree(
                repInfo.Id, clientXlink.ChangesetId, clientXlink.Root, TreeOptions.Recursive);

            if (tree != null)
                return tree;

            throw new CmClientException(
                "XLINK_ROOT_NOT_FOUND",
                clientXlink.Root,
                clientXlink.ChangesetId,
                clientXlink.RepSpec.Name,
                ResolveServer.ToDisplayString(clientXlink.RepSpec.Server));
        }
    }
}
