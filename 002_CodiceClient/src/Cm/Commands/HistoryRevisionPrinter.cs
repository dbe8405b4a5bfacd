/*
 * Collects the output of the history command in one of three shapes: a header and separator per
 * item with one line per revision in the caller's format, a labelled block per revision in long
 * format, or an XML tree built in memory. Callers run PrintHeader for an item, then
 * PrintRevisionDisplay for each of its revisions, and call FlushOutput once after all items. In
 * XML mode the header call opens the history that the following revisions are appended to, so it
 * must come first. Text headers go through the notifier, while revision lines go through the
 * console printer.
 */
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class HistoryRevisionPrinter
    {
        readonly IConsolePrinter mConsolePrinter;
        readonly bool mIsLongFormat;
        readonly string mFormat;
        readonly XmlOutputConfig mXmlOutputConfig;
        /// <summary>
        /// Built only when XML output is requested and null otherwise; every use of it is guarded
        /// by the same XML check.
        /// </summary>
        readonly RevisionHistoriesDisplay mXmlResults;

        internal HistoryRevisionPrinter(
            IConsolePrinter consolePrinter,
            bool isLongFormat,
            string format,
            XmlOutputConfig xmlOutputConfig)
        {
            mConsolePrinter = consolePrinter;
            mIsLongFormat = isLongFormat;
            mFormat = format;
            mXmlOutputConfig = xmlOutputConfig;

            if (XmlOutputSerializer.IsXmlOutput(mXmlOutputConfig))
                mXmlResults = new RevisionHistoriesDisplay();
        }

        internal void PrintHeader(
            ICmdNotifier notifier,
            string itemName,
            bool bIsWorkspaceRevision)
        {
            // With the short format and no XML config, items get no header, so the revision lines
            // of consecutive items follow each other directly.
            if (!mIsLongFormat && mXmlOutputConfig == null)
                return;

            string displayedItemName = itemName;

            // Workspace items are shown with the current directory prepended; Path.Combine returns
            // itemName unchanged when it is already rooted.
            if (bIsWorkspaceRevision)
                displayedItemName = Path.Combine(
                    CurrentDirectory.Get(), itemName);

            if (XmlOutputSerializer.IsXmlOutput(mXmlOutputConfig))
            {
                // Starts a new history entry that becomes current, so the revisions printed next
                // are grouped under this item.
                mXmlResults.Add(displayedItemName);
                return;
            }

            notifier.NotifyMessage(string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.RevisionHistoryFor),
                displayedItemName));

            notifier.NotifyMessage(SEPARATOR);
        }

        internal void PrintRevisionDisplay(
            RevisionDisplay revisionDisplay)
        {
            if (XmlOutputSerializer.IsXmlOutput(mXmlOutputConfig))
            {
                mXmlResults.CurrentRevisionHistory.Add(revisionDisplay);
                return;
            }

            if (mIsLongFormat)
            {
                PrintLongFormat(revisionDisplay);
                return;
            }

            // Argument positions 0 to 15 match the placeholders that
            // RevisionHistoryCmd.TranslateFormat produces, and position 3 (markers) is always an
            // empty string. For example, a translated format "{1} {2}" prints the changeset number
            // and the branch separated by a space.
            WriteLine(string.Format(
                mFormat,
                revisionDisplay.LocalTimeStamp,
                revisionDisplay.ChangesetNumber,
                revisionDisplay.Branch,
                string.Empty,
                revisionDisplay.Comment,
                revisionDisplay.Owner,
                revisionDisplay.ObjId,
                revisionDisplay.Repository,
                ResolveServer.ToDisplayString(revisionDisplay.Server),
                revisionDisplay.RepositorySpec.ToDisplayString(),
                revisionDisplay.DataStatus,
                revisionDisplay.ItemPathOrSpec,
                revisionDisplay.ItemId,
                revisionDisplay.Size,
                revisionDisplay.Hash,
                revisionDisplay.HashAlgorithm));
        }

        /// <summary>
        /// Writes the whole accumulated XML tree in one call, so it must come after every item has
        /// been printed; without XML output it does nothing.
        /// </summary>
        internal void FlushOutput()
        {
            if (!XmlOutputSerializer.IsXmlOutput(mXmlOutputConfig))
                return;

            XmlOutputSerializer.Serialize(
                mXmlOutputConfig,
                mXmlResults);
        }

        internal void PrintLongFormat(RevisionDisplay revision)
        {
            WriteLine(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Revision) + ": {0}", revision.RevisionSpec));
            WriteLine(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Branch) + ": {0}", revision.Branch));
            // Prints the current culture's short date pattern followed by the 24-hour time, such
            // as "14:05".
            WriteLine(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Date) + ": {0:d} {0:HH:mm}", revision.LocalTimeStamp));
            WriteLine(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Type) + ": {0}", revision.RevisionType));
            WriteLine(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Changeset) + ": {0}", revision.ChangesetNumber));
            WriteLine(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Owner) + ": {0}", revision.Owner));
            WriteLine(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Repository) + ": {0}", revision.Repository));
            WriteLine(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Server) + ": {0}", ResolveServer.ToDisplayString(revision.Server)));
            WriteLine(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.RepositoryAndServer) + ": {0}", revision.RepositorySpec.ToDisplayString()));
            WriteLine(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DataStatus) + ": {0}", revision.DataStatus));
            WriteLine(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ItemId) + ": {0}", revision.ItemId));
            WriteLine(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ItemPath) + ": {0}", revision.ItemPathOrSpec));
            WriteLine(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Size) + ": {0}", revision.Size));
            WriteLine(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Hash) + ": {0}", revision.Hash));
            // The comment is left-aligned and padded to 77 characters.
            WriteLine(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Comment) + ": {0,-77}", revision.Comment));
            WriteLine(string.Format(SEPARATOR));
        }

        /// <summary>
        /// Revision lines are silently dropped when no console printer was supplied, while text
        /// headers still reach the notifier.
        /// </summary>
        void WriteLine(string msg)
        {
            if (mConsolePrinter == null)
                return;

            mConsolePrinter.WriteLine(msg);
        }

        /// <summary>
        /// Closes both the item header and every long-format block.
        /// </summary>
        const string SEPARATOR = "--------------------------";
    }
}
