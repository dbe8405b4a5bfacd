/*
 * Records whether the workspace has checkouts and the guid of their branch.
 */
using System;

namespace Codice.Client.BaseCommands.BranchExplorer
{
    public class BrExWorkspaceCheckoutInfo
    {
        public bool HasCheckotus;
        public Guid CheckoutBranch;
    }
}
