/*
 * Two static predicates over a purge status: running needs exactly ReadyToPurge, while deletion
 * also allows Unknown and UnregisterFailed.
 */
using Codice.CM.Common.Purge;

namespace Codice.Client.Cm.Commands
{
    internal class CheckPurgeStatus
    {
        internal static bool IsReadyToRun(PurgeStatus status)
        {
            return status == PurgeStatus.ReadyToPurge;
        }

        internal static bool CanBeDeleted(PurgeStatus status)
        {
            return status == PurgeStatus.Unknown ||
                   status == PurgeStatus.ReadyToPurge ||
                   status == PurgeStatus.UnregisterFailed;
        }
    }
}
