/*
 * Turns the number of pending directory conflicts in a merge result into an exception. Zero
 * returns quietly, one conflict gets the singular message key, and any larger count is passed
 * along with the plural key.
 */
using Codice.Client.BaseCommands.Merge;
using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Client.GameUI.Merge;

namespace Codice.Client.BaseCommands
{
    public static class AssertNoPendingDirectoryConflicts
    {
        public static void Check(MergeResult mergeResult)
        {
            int count = PendingDirectoryConflictCount.Get(mergeResult);

            if (count == 0)
                return;

            if (count == 1)
                throw new Client.Common.CmClientException("PENDING_DIRECTORY_CONFLICT");

            throw new Client.Common.CmClientException("PENDING_DIRECTORY_CONFLICTS", count);
        }
    }
}
