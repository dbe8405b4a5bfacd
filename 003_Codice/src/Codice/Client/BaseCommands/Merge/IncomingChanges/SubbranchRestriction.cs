/*
 * Rejects incoming-changes merges unless the computed ancestor is exactly the destination
 * changeset.
 */
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Merge.IncomingChanges
{
    internal static class SubbranchRestriction
    {
        /// <summary>
        /// Results with any status other than AncestorCalculated are not checked. Ancestors
        /// [dstCset] pass, while [dstCset, 7] or [7] throw with srcCset.
        /// </summary>
        internal static void Check(long srcCset, long dstCset, MergeResult result)
        {
            if (result == null)
                return;

            if (result.ResultStatus != MergeResultStatus.AncestorCalculated)
                return;

            if (result.AncestorCsetIds.Length == 1 &&
                result.AncestorCsetIds[0] == dstCset)
                return;

            throw new CmClientException("INCOMING_CHANGES_SUBBRANCHES_NOT_SUPPORTED", srcCset);
        }
    }
}
