/*
 * Prints a branch's history, first its creation point and then each merge entry in the order the
 * history lists them. The caller picks a machine-readable or a human-readable form once in the
 * constructor, and every print method branches on that flag. Both forms build their fields from
 * the same helpers for type, owner, source, destination and date. Changeset text is resolved
 * through a name provider, using the labels the history holds for each changeset GUID. Owner names
 * are looked up on the repository's server, and the raw SEID data is used when that lookup fails.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Client.Common.Threading;

namespace Codice.Client.Cm.Commands
{
    internal class BranchHistoryPrinter
    {
        internal BranchHistoryPrinter(
            ICmdNotifier notifier,
            BranchHistory history,
            RepositorySpec repSpec,
            string dateFormat,
            bool machineReadable)
        {
            mHistory = history;
            mNameProvider = new BranchHistoryNameProvider(repSpec);
            mRepSpec = repSpec;
            mNotifier = notifier;
            mDateFormat = dateFormat;
            mbMachineReadable = machineReadable;
        }

        /// <summary>
        /// The creation point is always printed first, then one block per merge entry. An empty
        /// Entries list prints only the creation point.
        /// </summary>
        internal void PrintResults()
        {
            PrintCreationPointEntry(mHistory.CreationPoint);

            foreach (MergeHistoryEntry entry in mHistory.Entries)
            {
                PrintMergeEntry(entry);
            }
        }

        void PrintCreationPointEntry(BranchHistoryEntry entry)
        {
            if (mbMachineReadable)
                PrintMachineReadableCreationPoint(entry);
            else
                PrintHumanReadableCreationPoint(entry);
        }

        /// <summary>
        /// Writes one raw record made of the CREATIONPOINT prefix, the type, owner, source and
        /// date. The owner and date come from the branch itself and not from the entry.
        /// </summary>
        void PrintMachineReadableCreationPoint(BranchHistoryEntry entry)
        {
            string type = GetType(entry);
            string owner = GetOwnerText(mRepSpec.Server, mHistory.Branch.Owner);
            string source = GetSource(entry);
            string dateText = GetDateText(mHistory.Branch.LocalTimeStamp);
            mNotifier.NotifyRawMessage(string.Empty, CREATION_POINT_PREFIX, type, owner, source, dateText);
        }

        /// <summary>
        /// These labels are fixed English strings, while merge entries use localized labels.
        /// </summary>
        void PrintHumanReadableCreationPoint(BranchHistoryEntry entry)
        {
            string type = GetType(entry);
            string owner = GetOwnerText(mRepSpec.Server, mHistory.Branch.Owner);
            string source = GetSource(entry);
            string dateText = GetDateText(mHistory.Branch.LocalTimeStamp);

            mNotifier.NotifyMessage(string.Format("Type: {0}", type));
            mNotifier.NotifyMessage(string.Format("Base changeset: {0}", source));
            mNotifier.NotifyMessage(string.Format("Owner: {0}", owner));
            mNotifier.NotifyMessage(string.Format("Date: {0}", dateText));
            mNotifier.NotifyMessage(SEPARATOR);
        }

        void PrintMergeEntry(MergeHistoryEntry entry)
        {
            if (mbMachineReadable)
                PrintMachineReadableMergeEntry(entry);
            else
                PrintHumanReadableMergeEntry(entry);
        }

        /// <summary>
        /// The raw merge record has no base changeset and no merge type, which only the
        /// human-readable form prints. Owner and date are taken from the destination changeset.
        /// </summary>
        void PrintMachineReadableMergeEntry(MergeHistoryEntry entry)
        {
            string type = GetType(entry);
            string owner = GetOwnerText(mRepSpec.Server, entry.Destination.Owner);

            string source = GetSource(entry);
            string destination = GetDestination(entry);

            string dateText = GetDateText(entry.Destination.LocalTimeStamp);

            mNotifier.NotifyRawMessage(
                string.Empty,
                MERGE_ENTRY_PREFIX, type, owner, source, destination, dateText);
        }

        void PrintHumanReadableMergeEntry(MergeHistoryEntry entry)
        {
            string type = GetType(entry);
            string owner = GetOwnerText(mRepSpec.Server, entry.Destination.Owner);
            string baseCS = GetBase(entry);
            string source = GetSource(entry);
            string destination = GetDestination(entry);

            string dateText = GetDateText(entry.Destination.LocalTimeStamp);

            mNotifier.NotifyMessage(string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Type), type));

            mNotifier.NotifyMessage(string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.BaseChangeset), baseCS));

            mNotifier.NotifyMessage(string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Source), source));

            mNotifier.NotifyMessage(string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Destination), destination));

            mNotifier.NotifyMessage(string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.TypeOfMerge), entry.MergeType));

            mNotifier.NotifyMessage(string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Owner), owner));

            mNotifier.NotifyMessage(string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Date), dateText));

            mNotifier.NotifyMessage(SEPARATOR);
        }

        /// <summary>
        /// Any operation type other than Creation, MergeFrom or MergeTo is printed as "Rebase
        /// from".
        /// </summary>
        string GetType(BranchHistoryEntry entry)
        {
            if (entry.OperationType == BranchHistoryEntryType.Creation)
                return CREATION_POINT_TEXT;

            if (entry.OperationType == BranchHistoryEntryType.MergeFrom)
                return MERGE_FROM_TEXT;

            if (entry.OperationType == BranchHistoryEntryType.MergeTo)
                return MERGE_TO_TEXT;

            return REBASE_FROM_TEXT;
        }

        /// <summary>
        /// A null entry or an entry with no base changeset yields an empty field rather than
        /// failing.
        /// </summary>
        string GetBase(MergeHistoryEntry entry)
        {
            if (entry == null ||
                entry.BaseChangeset == null)
                return string.Empty;

            /*
             * If we are in merge to, the current branch moves while the source
             * doesn't, so we need to print the branch spec for the source and not
             * for the current branch.
             */
            return GetChangesetText(entry.BaseChangeset, !IsMergeTo(entry));
        }

        bool IsMergeTo(BranchHistoryEntry entry)
        {
            return entry.OperationType == BranchHistoryEntryType.MergeTo;
        }

        string GetSource(BranchHistoryEntry entry)
        {
            if (entry == null)
                return string.Empty;

            /*
             * The creation point is a branch from another, hence CS.
             * And for every other case except for merge to:
             *   - in merge from we wanna see this: br:/main/task010@cs:3@repserver
             *   - in rebase from, we wanna see this: br:/main/rebase_from_from_child@cs:21@repserver
             * for merge to our case is:
             *   - br:/main@repserver (so the source is not printed with CS)
             */
            if (entry.OperationType == BranchHistoryEntryType.Creation)
                return GetChangesetText(entry.Source, false);

            return GetChangesetText(entry.Source, !IsMergeTo(entry));
        }

        /// <summary>
        /// This is the reverse of the source rule: only in a merge to does the destination carry
        /// the branch spec, because there the destination is the branch that moves.
        /// </summary>
        string GetDestination(MergeHistoryEntry entry)
        {
            if (entry == null)
                return string.Empty;

            return GetChangesetText(entry.Destination, IsMergeTo(entry));
        }

        /// <summary>
        /// Labels are looked up by changeset GUID, and an empty list is used when the history has
        /// none, so the name provider always receives a list. Trailing whitespace from the provider
        /// is trimmed.
        /// </summary>
        string GetChangesetText(ChangesetInfo changesetInfo, bool hasToPrintBranchSpec)
        {
            IList<MarkerInfo> labels = null;

            if (mHistory.ChangesetLabels.ContainsKey(changesetInfo.GUID))
                labels = mHistory.ChangesetLabels[changesetInfo.GUID];

            if (labels == null)
                labels = new List<MarkerInfo>();

            if (hasToPrintBranchSpec)
                return mNameProvider.GetLabeledChangesetNameWithBranch(changesetInfo, labels).TrimEnd();

            return mNameProvider.GetLabeledChangesetName(changesetInfo, labels).TrimEnd();
        }

        /// <summary>
        /// Any exception from the lookup is swallowed and the SEID's raw data is shown instead, so
        /// one unknown user does not stop the whole printout.
        /// </summary>
        string GetOwnerText(string server, SEID seid)
        {
            string user;

            try
            {
                user = UserInfo.Get().GetNameFromSeidOnServer(server, seid);
            }
            catch (Exception)
            {
                user = seid.Data;
            }

            return user;
        }

        /// <summary>
        /// Wraps the caller's format into a composite placeholder before formatting. For example,
        /// "yyyy-MM-dd" becomes "{0:yyyy-MM-dd}", which renders the timestamp as 2020-01-31.
        /// </summary>
        string GetDateText(DateTime localTimeStamp)
        {
            return string.Format(
                string.Format("{{0:{0}}}", mDateFormat), localTimeStamp);
        }

        BranchHistory mHistory;
        BranchHistoryNameProvider mNameProvider;
        RepositorySpec mRepSpec;
        ICmdNotifier mNotifier;

        string mDateFormat;
        bool mbMachineReadable;

        /// <summary>
        /// These prefixes are the first field of each machine-readable record and tell creation
        /// points apart from merge entries.
        /// </summary>
        static string CREATION_POINT_PREFIX = "CREATIONPOINT";
        static string MERGE_ENTRY_PREFIX = "MERGEENTRY";

        static string SEPARATOR = "----------------";

        static string CREATION_POINT_TEXT = "Creation Point";
        static string MERGE_FROM_TEXT = "Merge from";
        static string MERGE_TO_TEXT = "Merge to";
        static string REBASE_FROM_TEXT = "Rebase from";
    }
}
