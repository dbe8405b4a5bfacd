/*
 * Hands XlinkBranchExpander the branch and changeset lookups it needs by wrapping the handlers
 * that CmConnection returns for the xlink's server. The three nested adapters forward each
 * interface call to the matching handler method unchanged. The repository info comes from the
 * repository spec resolver, and the numeric changeset id comes from the xlink itself.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.Utils;
using Codice.Client.Commands.Xlinks;

namespace Codice.Client.Common.Xlinks
{
    public static class ClientXlinkBranchExpander
    {
        /// <summary>
        /// Both handlers come from the server in the xlink's own repository spec, not the parent's,
        /// so every branch read or branch creation done during expansion goes to the target server.
        /// </summary>
        public static BranchInfo GetXlinkExpansionBranchInfo(
            string xlinkCmPath,
            ClientXlink xlink,
            BranchInfo rootBrInfo,
            BranchInfo parentRepBrInfo,
            bool bAllowBranchExpansion,
            XlinkBranchExpander.IExpansionRulesUpdater rulesUpdater)
        {
            IBranchHandler branchHandler = CmConnection.Get().GetBranchHandler(xlink.RepSpec.Server);

            return XlinkBranchExpander.GetXlinkExpansionBranchInfo(
                RepositorySpecResolverProvider.Get().GetRepInfo(xlink.RepSpec),
                xlinkCmPath,
                xlink,
                xlink.ChangesetId,
                rootBrInfo,
                parentRepBrInfo,
                bAllowBranchExpansion,
                rulesUpdater,
                new GetBranchInfo(branchHandler),
                new CreateBranch(branchHandler),
                new GetChangesetInfo(CmConnection.Get().GetItemHandler(xlink.RepSpec.Server)));
        }

        /// <summary>
        /// Forwards branch creation to the branch handler and returns whatever it returns.
        /// </summary>
        class CreateBranch : XlinkBranchExpander.ICreateBranch
        {
            internal CreateBranch(IBranchHandler branchHandler)
            {
                mBranchHandler = branchHandler;
            }

            BranchInfo XlinkBranchExpander.ICreateBranch.Create(BranchInfo branchInfo)
            {
                return mBranchHandler.CreateBranch(branchInfo);
            }

            readonly IBranchHandler mBranchHandler;
        }

        /// <summary>
        /// Maps the expander's three lookups, by GUID, by numeric id and by full name, onto the
        /// branch handler's overloads and its by-name method.
        /// </summary>
        class GetBranchInfo : XlinkBranchExpander.IGetBranchInfo
        {
            internal GetBranchInfo(IBranchHandler branchHandler)
            {
                mBranchHandler = branchHandler;
            }

            BranchInfo XlinkBranchExpander.IGetBranchInfo.ByGuid(RepId repId, System.Guid branchGuid)
            {
                return mBranchHandler.GetBranchInfo(repId, branchGuid);
            }

            BranchInfo XlinkBranchExpander.IGetBranchInfo.ById(RepId repId, long branchId)
            {
                return mBranchHandler.GetBranchInfo(repId, branchId);
            }

            BranchInfo XlinkBranchExpander.IGetBranchInfo.ByName(RepId repId, string fullBranchName)
            {
                return mBranchHandler.GetBranchInfoByName(repId, fullBranchName);
            }

            readonly IBranchHandler mBranchHandler;
        }

        /// <summary>
        /// Supplies changeset lookups by id and the parent changeset of a branch from the item
        /// handler.
        /// </summary>
        class GetChangesetInfo : XlinkBranchExpander.IGetChangesetInfo
        {
            public GetChangesetInfo(IItemHandler itemHandler)
            {
                mItemHandler = itemHandler;
            }

            ChangesetInfo XlinkBranchExpander.IGetChangesetInfo.GetChangesetById(RepId repId, long changesetId)
            {
                return mItemHandler.GetChangesetInfo(repId, changesetId);
            }

            ChangesetInfo XlinkBranchExpander.IGetChangesetInfo.GetParentChangesetForBranch(RepId repId, long branchId)
            {
                return mItemHandler.GetParentChangesetForBranch(repId, branchId);
            }

            readonly IItemHandler mItemHandler;
        }
    }
}
