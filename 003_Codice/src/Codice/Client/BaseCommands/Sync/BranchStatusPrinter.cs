/*
 * Turns the sync status of one branch/reference pair into a localized message sent to the command
 * notifier. The displayed name is the remote reference name when there is one, otherwise the local
 * branch name. The up-to-date, pull, push and conflict messages also carry a short revision tag.
 * The multiple-heads status produces no message here.
 */
using Codice.Client.Commands;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    internal class BranchStatusPrinter
    {
        internal BranchStatusPrinter(ICmdNotifier cmdNotifier)
        {
            mNotifier = cmdNotifier;
        }

        internal void PrintBranchStatus(SyncStatus status, BranchReferenceMap map)
        {
            // When Reference is null, Branch must be non-null or this line throws.
            string branchName = map.Reference == null ?
                map.Branch.BranchName :
                    map.Reference.Name;

            // Empty for a branch with no reference, so those messages get an empty revision
            // argument.
            string shortRevision = GetRevisionShortName(map.Reference);

            switch (status)
            {
                // Nothing is printed for multiple heads.
                case SyncStatus.MultipleHeads:
                    break;
                case SyncStatus.Nothing:
                    NotifyMessage(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncBranchUpToDate),
                        branchName, shortRevision);
                    break;
                case SyncStatus.Pull:
                    NotifyMessage(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncBranchForeignChanges),
                        branchName, shortRevision);
                    break;
                case SyncStatus.Push:
                    NotifyMessage(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncBranchLocalChanges),
                        branchName, shortRevision);
                    break;
                case SyncStatus.Conflict:
                    NotifyMessage(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.MergeBothChanges),
                        branchName, shortRevision);
                    break;
                // These three statuses pass only the name, so their format strings use a single
                // argument.
                case SyncStatus.TagBranch:
                    NotifyMessage(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncRemoteMappingSkip),
                        branchName);
                    break;
                case SyncStatus.RemoteDeleted:
                    NotifyMessage(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncRemoteDeletedSkip),
                        branchName);
                    break;
                case SyncStatus.ExcludedBranch:
                    NotifyMessage(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.BisyncBranchExcluded),
                        branchName);
                    break;
            }
        }

        /// <summary>
        /// Formats msg with args and sends it; with no notifier, the message is dropped.
        /// </summary>
        void NotifyMessage(string msg, params string[] args)
        {
            if (mNotifier == null)
                return;
            mNotifier.NotifyMessage(string.Format(msg, args));
        }

        /// <summary>
        /// Builds the parenthesized revision tag. The revision string is cut to its first seven
        /// characters, so a 40-character revision shows seven and a shorter one shows whole. A null
        /// reference or an empty revision gives an empty string.
        /// </summary>
        string GetRevisionShortName(ForeignReference reference)
        {
            if (reference == null)
                return string.Empty;

            if (ForeignRevision.IsNullOrEmpty(reference.Revision))
                return string.Empty;

            string revision = reference.Revision.ToString();

            if (revision.Length > 7)
                revision = revision.Substring(0, 7);

            return string.Format("({0})", revision);
        }

        ICmdNotifier mNotifier;
    }
}
