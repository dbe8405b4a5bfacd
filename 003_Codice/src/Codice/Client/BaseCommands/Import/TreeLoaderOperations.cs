/*
 * Adapts TreeLoader to the server: it looks up the item handler for the repository's server once
 * at construction and forwards each changeset tree request with the repository id.
 */
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Import
{
    internal class TreeLoaderOperations : TreeLoader.IPlasticOperations
    {
        internal TreeLoaderOperations(RepositoryInfo repInfo)
        {
            mRepInfo = repInfo;
            mItemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);
        }

        TreeNode TreeLoader.IPlasticOperations.GetChangesetTree(long csetId, string cmPath, TreeOptions options)
        {
            return mItemHandler.GetChangesetTree(mRepInfo.Id, csetId, cmPath, options);
        }

        readonly RepositoryInfo mRepInfo;
        readonly IItemHandler mItemHandler;
    }
}
