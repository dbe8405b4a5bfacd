/*
 * Explicit byte values 0 to 12 cover the calculation, purge and deletion stages, followed by
 * failure, unknown and migration or obliteration states; because the values are explicit,
 * reordering members keeps their numbers.
 */
namespace Codice.CM.Common.Purge
{
    /// <summary>
    /// Statuses of a purge
    /// </summary>
    public enum PurgeStatus : byte
    {
        CalculationQueued = 0,
        CalculatingRevisions = 1,
        ReadyToPurge = 2,
        PurgeQueued = 3,
        Purging = 4,
        PurgeCompleted = 5,
        PurgeFailed = 6,
        Deleting = 7,
        Unknown = 8,
        UnregisterFailed = 9,
        MigrationInProgress = 10,
        ReplicaMigrationInProgress = 11,
        ObliterationInProgress = 12,
    }
}
