/*
 * Defines the printer contract for exporting changesets and labels, and the shared code that sends
 * each difference to the matching file-level print method. SimplePrinter writes a plain listing
 * with one letter-coded line per change, instead of an import stream.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.Client.BaseCommands.FastExport
{
    /// <summary>
    /// Lets the export command print changesets and labels without knowing which output format it
    /// is writing.
    /// </summary>
    internal interface IPrinter
    {
        void Print(
            FastExportCmdImpl.FastExportChangeset csInfo,
            FastExportCmdImpl.FastExportChangeset parentCsInfo,
            List<FastExportCmdImpl.Merge> merges,
            List<Difference> diffs);

        void PrintLabelHeader(MarkerInfo label, FastExportCmdImpl.ChangesetList changesets);
    }

    internal abstract class Printer : IPrinter
    {
        public abstract void Print(
            FastExportCmdImpl.FastExportChangeset csInfo,
            FastExportCmdImpl.FastExportChangeset parentCsInfo,
            List<FastExportCmdImpl.Merge> merges,
            List<Difference> diffs);

        public abstract void PrintLabelHeader(
            MarkerInfo label, FastExportCmdImpl.ChangesetList changesets);

        protected abstract void PrintAdded(Difference diff);

        protected abstract void PrintLoaded(Difference diff);

        protected abstract void PrintDeleted(Difference diff);

        protected abstract void PrintMoved(DiffMoved diff);

        protected abstract void PrintChanged(Difference diff);

        /// <summary>
        /// Handles the differences in list order. Xlink changes are skipped. An added item goes to
        /// PrintAdded when its revision is on the changeset's own branch, and to PrintLoaded
        /// otherwise. Statuses other than added, deleted, moved and changed are ignored.
        /// </summary>
        internal void PrintDiffs(
            FastExportCmdImpl.FastExportChangeset csInfo, List<Difference> diffs)
        {
            foreach (Difference node in diffs)
            {
                if (node is DiffXlinkChanged)
                    continue;

                if (node.Status == Difference.DiffNodeStatus.Added)
                {
                    if (csInfo.BranchId == node.RevInfo.BranchId)
                        PrintAdded(node);
                    else
                        PrintLoaded(node);

                    continue;
                }

                if(node.Status == Difference.DiffNodeStatus.Deleted)
                {
                    PrintDeleted(node);
                    continue;
                }

                if(node.Status == Difference.DiffNodeStatus.Moved)
                {
                    // A moved status is expected to come with a DiffMoved instance, and the cast
                    // relies on that.
                    PrintMoved(node as DiffMoved);
                    continue;
                }

                if (node.Status == Difference.DiffNodeStatus.Changed)
                {
                    PrintChanged(node);
                    continue;
                }
            }
        }
    }

    /// <summary>
    /// Prints a readable summary: a "cs:" line per changeset followed by A, L, C, D or R lines for
    /// its changes. It writes nothing for labels.
    /// </summary>
    internal class SimplePrinter : Printer
    {
        internal SimplePrinter(FileWriter writer)
        {
            mWriter = writer;
        }

        public override void Print(
            FastExportCmdImpl.FastExportChangeset csInfo,
            FastExportCmdImpl.FastExportChangeset parentCsInfo,
            List<FastExportCmdImpl.Merge> merges,
            List<Difference> diffs)
        {
            // Prefixes the comment on csInfo itself; for example, changeset 7 with the comment
            // "init" becomes "Changeset: 7 init".
            csInfo.Comment = "Changeset: " + csInfo.ChangesetId.ToString() + " " + csInfo.Comment;

            mWriter.WriteLineFormatted("cs: [{0}] [{1}] [{2}]",
                csInfo.Comment, csInfo.LocalTimeStamp.ToString(), csInfo.BranchName);

            PrintDiffs(csInfo, diffs);

            mExported.Add(csInfo.ChangesetId);
        }

        protected override void PrintDeleted(Difference delete)
        {
            // Only file deletions are listed here; directory deletions print nothing.
            if (delete.IsDirectory)
                return;

            mWriter.WriteLineFormatted("D {0}", GetPath(delete.Path));
        }

        protected override void PrintMoved(DiffMoved moved)
        {
            mWriter.WriteLineFormatted("R \"{0}\" \"{1}\"",
                GetPath(moved.SrcPath), GetPath(moved.DstPath));
        }

        protected override void PrintAdded(Difference node)
        {
            mWriter.WriteLineFormatted("A {0}", GetPath(node.Path));
        }

        protected override void PrintChanged(Difference node)
        {
            mWriter.WriteLineFormatted("C {0}", GetPath(node.Path));
        }

        protected override void PrintLoaded(Difference node)
        {
            mWriter.WriteLineFormatted("L {0}", GetPath(node.Path));
        }

        public override void PrintLabelHeader(
            MarkerInfo label, FastExportCmdImpl.ChangesetList changesets)
        {
        }

        string GetPath(string path)
        {
            if (path.StartsWith("/"))
                path = path.Substring(1);

            return path;
        }

        FileWriter mWriter;

        List<long> mExported = new List<long>();
    }
}
