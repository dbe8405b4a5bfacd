/*
 * Maps a purge status to the localized error name shown when a purge cannot be executed or
 * unregistered. Both entry points share DoGetErrorName, which covers the in-progress and completed
 * states and otherwise returns the fallback the caller passes. ForExecute checks UnregisterFailed
 * first, so that status gets its own message instead of the fallback.
 */
using Codice.CM.Common.Purge;
using Codice.Client.BaseCommands;

namespace Codice.Client.Cm.Commands
{
    internal static class GetPurgeStatusError
    {
        internal static BaseCommandsLocalization.Name ForExecute(PurgeStatus status)
        {
            if (status == PurgeStatus.UnregisterFailed)
                return BaseCommandsLocalization.Name.PurgeFailedToUnregister;

            return DoGetErrorName(status,
                BaseCommandsLocalization.Name.RepositoryCannotPurgebecauseServer);
        }

        internal static BaseCommandsLocalization.Name ForUnregister(PurgeStatus status)
        {
            return DoGetErrorName(status, BaseCommandsLocalization.Name.PurgeIsNotReadyToBeUnregistered);
        }

        static BaseCommandsLocalization.Name DoGetErrorName(
            PurgeStatus status, BaseCommandsLocalization.Name defaultError)
        {
            // Any status not listed here, such as ReadyToPurge or Unknown, reaches the default and
            // yields the caller's fallback name.
            switch (status)
            {
                case PurgeStatus.Purging:
                    return BaseCommandsLocalization.Name.RepositoryCannotBePurgedWhilePurging;
                case PurgeStatus.MigrationInProgress:
                case PurgeStatus.ReplicaMigrationInProgress:
                    return BaseCommandsLocalization.Name.RepositoryCannotBePurgedWhileMigration;
                case PurgeStatus.PurgeCompleted:
                    return BaseCommandsLocalization.Name.PurgeIsCompleted;
                case PurgeStatus.ObliterationInProgress:
                    return BaseCommandsLocalization.Name.RepositoryCannotBePurgedWhileObliteration;
                default: return defaultError;
            }
        }
    }
}
