/*
 * Throws a CmException when given -1, the id the solver methods return for an unresolved branch.
 */
namespace Codice.CM.WorkspaceServer
{
    internal static class CheckoutBranchChecker
    {
        internal static void CheckCheckoutBranchId(long coBrId)
        {
            if (coBrId != -1)
                return;

            throw new Codice.CM.Common.CmException("NO_CO_BR_FOUND");
        }
    }
}
