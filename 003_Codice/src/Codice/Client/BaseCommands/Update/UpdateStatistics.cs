/*
 * Collects and prints the timing figures of a workspace update from the shared static StatTimer.
 * Start must run before the update to reset every timer and switch recording on or off. Finish
 * runs after it: it stores the total update time, prints the report only when statistics were
 * asked for, and then turns recording off. The report goes both to the command notifier and to the
 * debug log.
 */
using System;
using System.Text;

using Codice.Client.Commands;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Update
{
    internal static class UpdateStatistics
    {
        /// <summary>
        /// bShowStats decides both whether timers record here and whether Finish prints the report,
        /// so the caller should pass the same value to both.
        /// </summary>
        internal static void Start(bool bShowStats)
        {
            // Reset comes before Enable, so figures from an earlier run do not carry into this
            // one.
            StatTimer.Reset();

            if (bShowStats)
                StatTimer.Enable();
            else
                StatTimer.Disable();
        }

        internal static void Finish(ICmdNotifier notifier, bool bShowStats, int ticks)
        {
            // The caller's ticks go to UpdateTimer unchanged, with no unit conversion here. They
            // come back as the Update process line of the report.
            StatTimer.UpdateTimer(
                StatTimer.KnownTimers.timerUpdateProcess,
                ticks);

            if (bShowStats)
                PrintStatistics(notifier);

            // This runs whether or not the report was printed, so recording does not stay on after
            // an update.
            StatTimer.Disable();
        }

        static void PrintStatistics(ICmdNotifier notifier)
        {
            string stats = GetStatisticsString();

            // The same text goes to the user through the notifier and to the Update debug log.
            notifier.NotifyMessage(stats);

            mLog.Debug(stats);
        }

        /// <summary>
        /// Builds two sections: a flat list of the timers, then, after a blank line, a summary of
        /// the update's phases. Two or four spaces of indentation place a figure under the less
        /// indented line above it. Each line ends with "\n" except the separator, which uses
        /// Environment.NewLine.
        /// </summary>
        static string GetStatisticsString()
        {
            StringBuilder sbStats = new StringBuilder();

            sbStats.AppendFormat("SolveSelector {0} ms\n",
                StatTimer.GetTimer(
                    StatTimer.KnownTimers.timerSolveSelector));

            sbStats.AppendFormat("Obtain WorkspaceContent {0} ms\n",
                StatTimer.GetTimer(
                    StatTimer.KnownTimers.timerGetWkContent));

            sbStats.AppendFormat("Download time {0} ms\n",
                StatTimer.GetTimer(
                    StatTimer.KnownTimers.timerDownload));

            sbStats.AppendFormat("  Big files {0} ms\n",
                StatTimer.GetTimer(
                    StatTimer.KnownTimers.timerBigFile));

            // Time and hit count come from the same timer, so timerGetObjectData at 300 ms with 3
            // hits prints "300 ms. 3 times".
            sbStats.AppendFormat("    Big files download {0} ms. {1} times\n",
                StatTimer.GetTimer(
                    StatTimer.KnownTimers.timerGetObjectData),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerGetObjectData));

            sbStats.AppendFormat("    Big files uncompress {0} ms. {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerUncompressBig),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerUncompressBig));

            sbStats.AppendFormat("    Big files write {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerWriteBig));

            sbStats.AppendFormat("  Small file {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerSmallFile));

            // Small-file download reads timerGetObjectsData, a different timer from the big-file
            // timerGetObjectData above.
            sbStats.AppendFormat("    Small files download {0} ms\n",
                StatTimer.GetTimer(
                    StatTimer.KnownTimers.timerGetObjectsData));

            sbStats.AppendFormat("    Small files uncompress {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerUncompressSmall));

            sbStats.AppendFormat("    Small files write {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerWriteSmall));

            // This figure is an amount from StatTimer, not a timer, and is formatted by
            // GetFileSizeStr instead of being printed in ms.
            sbStats.AppendFormat("  Total downloaded data size {0}\n",
                BaseServices.GetFileSizeStr(
                    StatTimer.GetAmount(
                        StatTimer.KnownAmounts.DownloadedDataSize)));

            // Adds the big and small uncompress figures: 120 ms over 3 hits plus 80 ms over 5 hits
            // prints "Total uncompress 200 ms. 8 times".
            sbStats.AppendFormat("  Total uncompress {0} ms. {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerUncompressBig) +
                StatTimer.GetTimer(StatTimer.KnownTimers.timerUncompressSmall),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerUncompressBig) +
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerUncompressSmall));

            sbStats.AppendFormat("  Total write time to open stream {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerWrite));

            sbStats.AppendFormat("  Create File Streams {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerCreateWriteFileStream));

            sbStats.AppendFormat("  Protect CO {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerSetRevisionData));

            sbStats.AppendFormat("  Update wk content {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerUpdateWkContent));

            sbStats.AppendFormat("  Adjust file {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerAdjustFile));

            // The four Set lines sit under Adjust file and put a comma before the hit count, where
            // the lines above use a period.
            sbStats.AppendFormat("    Set non read only {0} ms, {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerSetNonReadOnly),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerSetNonReadOnly));

            sbStats.AppendFormat("    Set read only {0} ms, {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerSetReadOnly),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerSetReadOnly));

            sbStats.AppendFormat("    Set Item FSProtection {0} ms, {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerSetItemFSProtection),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerSetItemFSProtection));

            sbStats.AppendFormat("    Set TimeStamp {0} ms, {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerTimeStamp),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerTimeStamp));

            sbStats.AppendFormat("Gen messages {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerGenMessages));

            // One timer covers the three directory operations named in the label, so they cannot
            // be told apart in the report.
            sbStats.AppendFormat("Check dir on disk (DirectoryExists + CorrectPathCase + CreateDirectory) {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerCheckDirectoryOnDisk));

            sbStats.AppendFormat("Print info {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerNotifyUpdated));

            sbStats.AppendFormat("Obtain CO {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerObtainLocalCO));

            sbStats.AppendFormat("Update wk revs {0} ms. {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerUpdWkInfo),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerUpdWkInfo));

            sbStats.AppendFormat("Delete wkrev {0} ms, {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerDeleteWkRev),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerDeleteWkRev));

            sbStats.AppendFormat("Get content for item {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerGetWkRevForItem));

            sbStats.AppendFormat("Get content for path {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerGetContentForPath));

            sbStats.AppendFormat("Renames {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerRenames));

            sbStats.AppendFormat("Moves {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerMoves));

            sbStats.AppendFormat("Set item as deleted {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerSetItemAsDeleted));

            sbStats.AppendFormat("Get item handler {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerGetItemHandler));

            sbStats.AppendFormat("FileExists check {0} ms, {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerFileExists),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerFileExists));

            sbStats.AppendFormat("DirectoryExist check {0} ms, {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerDirectoryExists),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerDirectoryExists));

            sbStats.AppendFormat("GetfsNodes + build PathResolver {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerGetFsNodes));

            sbStats.AppendFormat("CheckChanged {0} ms, {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerCheckChanges),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerCheckChanges));

            // ChangedCalcHash is indented under CheckChanged as the hashing part of the change
            // checks.
            sbStats.AppendFormat("  ChangedCalcHash {0} ms, {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerChangedCalcHash),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerChangedCalcHash));

            // Header for the preserved-file figures; the two lines after it are indented beneath
            // it.
            sbStats.Append("File preserved:\n");

            sbStats.AppendFormat("  PreservedCalcHash {0} ms, {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerPreservedCalcHash),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerPreservedCalcHash));

            sbStats.AppendFormat("  PreservedFile {0} ms, {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerPreservedFile),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerPreservedFile));

            // This blank line separates the flat list from the phase summary that follows.
            sbStats.Append(Environment.NewLine);

            sbStats.AppendFormat("Update process {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerUpdateProcess));

            // SolveSelector, Obtain WorkspaceContent and Obtain CO read the same timers as in the
            // flat list, so each of those values is printed twice.
            sbStats.AppendFormat("    SolveSelector {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerSolveSelector));

            sbStats.AppendFormat("    Obtain WorkspaceContent {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerGetWkContent));

            sbStats.AppendFormat("    Obtain CO {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerObtainLocalCO));

            // Update content is broken down into file and directory updates, each with its hit
            // count.
            sbStats.AppendFormat("  Update content {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerUpdateContent));

            sbStats.AppendFormat("    Update files {0} ms, {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerUpdateFile),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerUpdateFile));

            sbStats.AppendFormat("    Update directories {0} ms, {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerUpdateDir),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerUpdateDir));

            // Final actions and Save workspace close the summary at the same depth as Update
            // content.
            sbStats.AppendFormat("  Final actions {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerFinalUpdActions));

            sbStats.AppendFormat("  Save workspace {0} ms\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerSaveWk));
            return sbStats.ToString();
        }

        /// <summary>
        /// Logger named Update that receives a debug copy of each printed report.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Update");
    }
}
