/*
 * Returns true only for AncestorCalculated, false for the six statuses listed as false, and for
 * any other status true only when MergeConflictsAre.Empty reports that the result has conflicts.
 */
using Codice.CM.Common;
using Codice.Client.GameUI.Merge;

using Codice.Utils;

namespace Codice.Client.BaseCommands.Merge
{
    public static class IsValidMergeResultStatus
    {
        public static bool Check(MergeResult merges)
        {
            switch (merges.ResultStatus)
            {
                case MergeResultStatus.MergeNotNeeded:
                case MergeResultStatus.AlreadySubtracted:
                    return false;
                case MergeResultStatus.MergeNotNeededAlreadyConnected:
                    return false;
                case MergeResultStatus.NotConnected:
                    return false;
                case MergeResultStatus.InvalidInterval:
                    return false;
                case MergeResultStatus.AncestorCalculated:
                    return true;
                case MergeResultStatus.AncestorNotFound:
                    return false;
                default:
                    return !MergeConflictsAre.Empty(merges);
            }
        }
    }
}
