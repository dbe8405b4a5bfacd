/*
 * Loads the recursive revision tree of one item at the loaded changeset, applying cloaked rules.
 * If a CmSecurityException occurs, it is logged at info level, not rethrown, and the caller gets a
 * lone node with an empty name that wraps revInfo.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Client.Commands;
using Codice.Client.Common.Cloaked;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    internal static class UncoRevisionTreeRetriever
    {
        internal static TreeNode GetRevisionTree(
            string repMountPath,
            RepositoryInfo repInfo,
            RevisionInfo revInfo,
            long loadedCset,
            string cmPath,
            IItemHandler itemHandler,
            ICloakedRulesLoader cloakedRulesLoader)
        {
            // The item is identified by revInfo.ItemId at loadedCset, not at any changeset carried
            // by revInfo.
            RevSpec revSpec = new RevSpec();
            revSpec.itemId = revInfo.ItemId;
            revSpec.changesetNumber = loadedCset;
            try
            {
                return CloakedTreeRetriever.GetRevisionTree(
                    repMountPath, repInfo, revSpec, cmPath,
                    TreeOptions.Recursive, itemHandler, cloakedRulesLoader);
            }
            catch(CmSecurityException ex)
            {
                mLog.InfoFormat(
                    "No permissions retrieving revision tree for revid:{0}." +
                    "Error: {1}",
                    revInfo.Id,
                    ex.Message
                );

                return new TreeNode(
                    string.Empty,
                    revInfo
                );
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("unco");
    }
}
