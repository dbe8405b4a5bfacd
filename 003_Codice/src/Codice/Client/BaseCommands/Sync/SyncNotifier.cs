/*
 * Turns sync events into localized messages for a command notifier. Each event method formats one
 * or two strings and forwards them through NotifyMessage. NotifyMessage does nothing when the
 * notifier is null, so an instance built with null runs silently. Events carrying a null
 * equivalence or an empty commit list send nothing.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class SyncNotifier
    {
        public SyncNotifier(ICmdNotifier notifier)
        {
            mNotifier = notifier;
        }

        /// <summary>
        /// Sends two messages in a fixed order: the pending-changes notice, then its explanation.
        /// </summary>
        internal void NotifyConflicts()
        {
            NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.BisyncPendingChanges));
            NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.BisyncPendingChangesExplanation));
        }

        internal void NotifyLatestEquivalence(ForeignCsetEquivalence equivalence)
        {
            if (equivalence == null)
                return;

            NotifyMessage(string.Format(
                BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.BisyncLastEquivalenceFound), equivalence.ToString()));
        }

        /// <summary>
        /// The type string fills the placeholder between the local changeset and the foreign
        /// changeset.
        /// </summary>
        internal void NotifyStatusSaved(ForeignCsetEquivalence equivalence, string type)
        {
            if (equivalence == null)
                return;

            NotifyMessage(string.Format(
                BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.BisyncSyncStatusSaved),
                equivalence.LocalCset, type, equivalence.ForeignCset));
        }

        /// <summary>
        /// Reports only the revision of the list's final element. For example, revisions 10, 11 and
        /// 12 report 12. A null list throws rather than being skipped.
        /// </summary>
        internal void NotifyLatestSyncRevision(
            List<Codice.Foreign.ForeignChangeset> commits)
        {
            if (commits.Count == 0)
                return;

            int lastRevision = commits[commits.Count - 1].Revision;
            NotifyMessage(string.Format(
                BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.BisyncLastCsetForeign), lastRevision.ToString()));
        }

        void NotifyMessage(string msg)
        {
            if (mNotifier == null)
                return;

            mNotifier.NotifyMessage(msg);
        }

        ICmdNotifier mNotifier;
    }
}
