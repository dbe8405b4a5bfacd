/*
 * Writes the outcome of a fast update to a command notifier. It prints, in this order, the list of
 * applied changes, the warnings collected while applying them, and optional timing statistics.
 * Changes and warnings are gathered from the applier result, sorted by path, and printed one per
 * line as a one-letter operation code followed by one or two paths. Each line goes out both as
 * text and as an argument array, so a receiver can read the code and paths separately. Statistics
 * are printed only when the stats object reports itself enabled, indented in levels.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Holds no state other than the notifier, so one instance can print several results.
    /// </summary>
    internal class FastUpdatePrinter
    {
        internal FastUpdatePrinter(ICmdNotifier notifier)
        {
            mNotifier = notifier;
        }

        internal void PrintResults(
            FastUpdateResult result,
            bool bSkipChanges)
        {
            // A missing result or notifier prints nothing; every later method uses mNotifier
            // without checking it, relying on this test.
            if (result == null || mNotifier == null)
                return;

            // bSkipChanges suppresses only the change list; warnings and statistics are still
            // printed.
            if (!bSkipChanges)
                PrintChanges(result.ApplierResult);

            PrintWarnings(result.ApplierResult);

            PrintStats(result.Stats);
        }

        void PrintStats(FastUpdateStats stats)
        {
            // When stats are disabled, both the operation and disk sections are left out, headers
            // included.
            if (!stats.IsEnabled)
                return;

            PrintOperationStats(stats);

            PrintDiskStats(stats);
        }

        void PrintOperationStats(FastUpdateStats stats)
        {
            // The leading newline separates this section from whatever was printed before it.
            mNotifier.NotifyMessage(string.Format("{0}Operation stats:",
                Environment.NewLine));

            // The indents lay the timers out in levels, with Compile info, Calculate changes and
            // Apply changes at the top and their steps indented beneath them.
            PrintTimerInfo("  Compile info {0} ms",
                stats.GetTimerInfo(FastUpdateStats.Timer.CompileInfo));
            PrintTimerInfo("    Get current configuration {0} ms",
                stats.GetTimerInfo(FastUpdateStats.Timer.GetCurrentConfiguration));
            PrintTimerInfo("    Get target configuration {0} ms",
                stats.GetTimerInfo(FastUpdateStats.Timer.GetTargetConfiguration));
            PrintTimerInfo("    Check update requirements {0} ms",
                stats.GetTimerInfo(FastUpdateStats.Timer.CheckUpdateRequirements));

            PrintTimerInfo("  Calculate changes {0} ms",
                stats.GetTimerInfo(FastUpdateStats.Timer.CalculateChanges));
            PrintTimerInfo("    Get basic changes {0} ms",
                stats.GetTimerInfo(FastUpdateStats.Timer.GetBasicChanges));
            PrintTimerInfo("    Get extended changes {0} ms",
                stats.GetTimerInfo(FastUpdateStats.Timer.GetExtendedChanges));
            PrintTimerInfo("    Check changes requirements {0} ms",
                stats.GetTimerInfo(FastUpdateStats.Timer.CheckChangesRequirements));
            PrintTimerInfo("    Check cloaked rules restrictions {0} ms",
                stats.GetTimerInfo(FastUpdateStats.Timer.CheckCloakedRestrictions));

            PrintTimerInfo("  Apply changes {0} ms",
                stats.GetTimerInfo(FastUpdateStats.Timer.ApplyChanges));
            PrintTimerInfo("    Setup target repository {0} ms",
                stats.GetTimerInfo(FastUpdateStats.Timer.SetupTargetRepository));
            PrintTimerInfo("    Do apply changes {0} ms",
                stats.GetTimerInfo(FastUpdateStats.Timer.DoApplyChanges));
            // These formats include {1}, so they also print the NumTimes count of each step as the
            // number of changes.
            PrintTimerInfo("      Added {0} ms (changes {1})",
                stats.GetTimerInfo(FastUpdateStats.Timer.Added));
            PrintTimerInfo("      Deleted {0} ms (changes {1})",
                stats.GetTimerInfo(FastUpdateStats.Timer.Deleted));
            PrintTimerInfo("      Moved {0} ms (changes {1})",
                stats.GetTimerInfo(FastUpdateStats.Timer.Moved));
            PrintTimerInfo("      Changed {0} ms (changes {1})",
                stats.GetTimerInfo(FastUpdateStats.Timer.Changed));
            PrintTimerInfo("      FS protections {0} ms (changes {1})",
                stats.GetTimerInfo(FastUpdateStats.Timer.FSProtections));
            PrintTimerInfo("    Set directories revisions {0} ms",
                stats.GetTimerInfo(FastUpdateStats.Timer.SetDirectoriesRevisions));
            PrintTimerInfo("    Set loaded changeset {0} ms",
                stats.GetTimerInfo(FastUpdateStats.Timer.SetLoadedChangeset));
        }

        void PrintDiskStats(FastUpdateStats stats)
        {
            // Like the operation section, this header starts with a newline.
            mNotifier.NotifyMessage(string.Format("{0}Disk stats:", 
                Environment.NewLine));

            PrintTimerInfo("  FileExists check {0} ms ({1} times)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerFileExists));
            PrintTimerInfo("  DirectoryExist check {0} ms ({1} times)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerDirectoryExists));
            PrintTimerInfo("  CheckChanged {0} ms ({1} times)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerCheckChanged));
            PrintTimerInfo("    ChangedCalcHash {0} ms ({1} times)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerChangedCalcHash));

            // Formats without {1} still receive NumTimes; string.Format ignores the extra
            // argument, so only the elapsed time shows.
            PrintTimerInfo("  Download time {0} ms",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerDownload));
            PrintTimerInfo("    Big files {0} ms ({1} files)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerBigFile));
            PrintTimerInfo("      Big files download {0} ms ({1} times)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerGetObjectData));
            PrintTimerInfo("      Big files uncompress {0} ms ({1} times)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerUncompressBig));
            PrintTimerInfo("      Big files write {0} ms ({1} times)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerWriteBig));
            
            PrintTimerInfo("    Small file {0} ms ({1} blocks)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerSmallFile));
            PrintTimerInfo("      Small files download {0} ms ({1} blocks)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerGetObjectsData));
            PrintTimerInfo("      Small files uncompress {0} ms ({1} times)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerUncompressSmall));
            PrintTimerInfo("      Small files write {0} ms. ({1} times)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerWriteSmall));

            PrintTimerInfo("    Adjust file {0} ms ({1} times)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerAdjustFile));
            PrintTimerInfo("      Set non read only {0} ms ({1} times)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerSetNonReadOnly));
            PrintTimerInfo("      Set read only {0} ms ({1} times)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerSetReadOnly));
            PrintTimerInfo("      Set Item FSProtection {0} ms ({1} times)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerSetItemFSProtection));
            PrintTimerInfo("      Set TimeStamp {0} ms ({1} times)",
                stats.GetDiskTimerInfo(StatTimer.KnownTimers.timerTimeStamp));
            // The downloaded data size is not a timer, so it is printed directly, formatted by
            // BaseServices.GetFileSizeStr.
            mNotifier.NotifyMessage(string.Format(
                "  Total downloaded data size {0}", 
                BaseServices.GetFileSizeStr(stats.DownloadedDataSize)));
        }

        void PrintTimerInfo(
            string msgFormat,
            FastUpdateStats.ITimerInfo info)
        {
            // A null timer is printed as zero time and a zero count instead of being skipped, so
            // every line of the layout still appears.
            if (info == null)
            {
                mNotifier.NotifyMessage(
                    string.Format(msgFormat, 0, 0));
                return;
            }

            mNotifier.NotifyMessage(
                string.Format(msgFormat, info.ElapsedMilliseconds, info.NumTimes));
        }

        void PrintChanges(FastUpdateApplierResult result)
        {
            // GetSortedChanges returns null only for a null applier result; an empty list also
            // prints nothing, not even the header.
            IList<Difference> changes = GetSortedChanges(result);

            if (changes == null || changes.Count == 0)
                return;

            // The header's only argument is CHANGES_KEY, which lets a receiver tell it apart from
            // the change lines.
            mNotifier.NotifyRawMessage(
                string.Format(
                    "{0}{1}", 
                    Environment.NewLine,
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.FastUpdChanges)),
                new object[] { CHANGES_KEY });

            foreach (Difference diff in changes)
                PrintChange(diff);
        }

        /// <summary>
        /// Collects every difference of the result through FastUpdateApplierResultDifferencesWalker
        /// and orders them with FastUpdateChangesPathComparer; lists of zero or one item are
        /// returned as they are.
        /// </summary>
        IList<Difference> GetSortedChanges(FastUpdateApplierResult result)
        {
            if (result == null)
                return null;

            List<Difference> changes =
                FastUpdateApplierResultDifferencesWalker.GetAllDifferences(result);

            if (changes.Count > 1)
                changes.Sort(new FastUpdateChangesPathComparer());

            return changes;
        }

        void PrintChange(Difference diff)
        {
            // Added, Changed, Deleted and Moved map to A, C or P, D and M; any other status throws
            // NotSupportedException, so a new status needs its own case here.
            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    PrintChange(diff, ADD_OP_CODE);
                    break;
                case Difference.DiffNodeStatus.Changed:
                    // A change that touched only the item's file-system protection is reported as
                    // P rather than C, the same code that SetFsProtection warnings use.
                    if (diff.OnlyChangedItemFsProtection)
                    {
                        PrintChange(diff, SET_FS_PROT_OP_CODE);
                    }
                    else
                    {
                        PrintChange(diff, CHANGE_OP_CODE);
                    }
                    break;
                case Difference.DiffNodeStatus.Deleted:
                    PrintChange(diff, DELETE_OP_CODE);
                    break;
                case Difference.DiffNodeStatus.Moved:
                    // Moved entries are cast to DiffMoved to read both paths; a Moved difference
                    // of any other type would throw InvalidCastException.
                    PrintMoveChange((DiffMoved)diff);
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        void PrintChange(
            Difference diff,
            string opCode)
        {
            // The text is the code, a space and the path, for example "A" followed by the path;
            // the argument array repeats the code and path as separate values.
            mNotifier.NotifyRawMessage(
                string.Format("{0} {1}", opCode, diff.Path),
                new object[] { opCode, diff.Path });
        }

         void PrintMoveChange(DiffMoved diff)
        {
            // A move prints the code, the source path and the destination path, separated by
            // spaces, and passes the same three values as arguments.
            mNotifier.NotifyRawMessage(
                string.Format("{0} {1} {2}", MOVE_OP_CODE, diff.SrcPath, diff.DstPath),
                new object[] { MOVE_OP_CODE, diff.SrcPath, diff.DstPath });
        }

        void PrintWarnings(FastUpdateApplierResult result)
        {
            // Warnings go through NotifyRawError rather than NotifyRawMessage, for both the header
            // and each line.
            IList<FastUpdateWarning> warnings = GetSortedWarnings(result);

            if (warnings == null || warnings.Count == 0)
                return;

            mNotifier.NotifyRawError(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.FastUpdWarnings),
                new object[] { WARNINGS_KEY });

            foreach (FastUpdateWarning warning in warnings)
                PrintWarning(warning);
        }

        IList<FastUpdateWarning> GetSortedWarnings(FastUpdateApplierResult result)
        {
            if (result == null)
                return null;

            List<FastUpdateWarning> warnings =
                new List<FastUpdateWarning>();

            FillWarnings(result, warnings);

            // As with changes, sorting is skipped when there are fewer than two warnings.
            if (warnings.Count > 1)
                warnings.Sort(new FastUpdateWarningPathComparer());

            return warnings;
        }

        /// <summary>
        /// Walks depth-first: a result's own warnings are added before its children's, and each
        /// child's subtree is finished before the next child starts; the path sort in
        /// GetSortedWarnings then reorders the list when it holds two or more warnings.
        /// </summary>
        void FillWarnings(FastUpdateApplierResult result,
            List<FastUpdateWarning> warnings)
        {
            if (result.HasWarnings)
            {
                foreach (FastUpdateWarning warning in result.Warnings)
                    warnings.Add(warning);
            }

            if (!result.HasChildren)
                return;

            foreach (FastUpdateApplierResult child in result.Children)
                FillWarnings(child, warnings);
        }

        void PrintWarning(FastUpdateWarning warning)
        {
            // Uses the same codes as PrintChange, except that SetFsProtection is its own warning
            // operation rather than a flag on a change; Move casts to FastUpdateMovedWarning to
            // read both paths.
            switch (warning.Operation)
            {
                case FastUpdateWarningOperation.Add:
                    PrintWarning(warning, ADD_OP_CODE);
                    break;
                case FastUpdateWarningOperation.Change:
                    PrintWarning(warning, CHANGE_OP_CODE);
                    break;
                case FastUpdateWarningOperation.Delete:
                    PrintWarning(warning, DELETE_OP_CODE);
                    break;
                case FastUpdateWarningOperation.Move:
                    PrintMoveWarning((FastUpdateMovedWarning)warning);
                    break;
                case FastUpdateWarningOperation.SetFsProtection:
                    PrintWarning(warning, SET_FS_PROT_OP_CODE);
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        void PrintWarning(
            FastUpdateWarning warning,
            string opCode)
        {
            // The text shows only the code and the path; the warning's message reaches the
            // receiver only through the argument array, where it follows a single-space entry and
            // appears again at the end.
            mNotifier.NotifyRawError(
                   string.Format("{0} {1}", opCode, warning.Path),
                   new object[] {
                       " ", 
                       warning.Message, 
                       opCode, 
                       warning.Path ,
                       warning.Message
                   });
        }

        void PrintMoveWarning(FastUpdateMovedWarning warning)
        {
            // Move warnings follow the same argument layout, with the source and destination paths
            // in place of the single path.
            mNotifier.NotifyRawError(
                string.Format("{0} {1} {2}", MOVE_OP_CODE, warning.SrcPath, warning.DstPath),
                new object[] { " ", warning.Message, MOVE_OP_CODE, warning.SrcPath, warning.DstPath, warning.Message});
        }

        /// <summary>
        /// Keys passed as the only argument of the two section headers.
        /// </summary>
        const string CHANGES_KEY = "CHANGES";
        const string WARNINGS_KEY = "WARNINGS";
      
        /// <summary>
        /// One-letter codes shared by change and warning lines: add, change, delete, move and
        /// file-system protection.
        /// </summary>
        const string ADD_OP_CODE = "A";
        const string CHANGE_OP_CODE = "C";
        const string DELETE_OP_CODE = "D";
        const string MOVE_OP_CODE = "M";
        const string SET_FS_PROT_OP_CODE = "P";

        ICmdNotifier mNotifier;
    }
}
