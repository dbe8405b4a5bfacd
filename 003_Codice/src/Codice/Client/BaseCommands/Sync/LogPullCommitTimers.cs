/*
 * Writes one line per pulled commit to the "sync-perf" logger. The line starts with the revision,
 * followed by the eleven SyncTimer delta times in fixed order from GetForeignTrees to PullCommits.
 */
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    internal class LogPullCommitTimers
    {
        internal static void Log(string revision)
        {
            // The revision is argument 11 but is printed first, so adding a timer means
            // renumbering the placeholders.
            mLogPerf.InfoFormat("{11}, {0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}",
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.GetForeignTrees),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.GetTrees),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.CalculateDiff),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.ApplyChanges),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.GetExternalData),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.UploadData),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.CheckInChanges),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.UpdateTree),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.MapRevisions),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.MapChangeset),
                SyncTimer.Get().GetDeltaTime(SyncTimer.SyncTimerTypes.PullCommits),
                revision);
        }

        private static readonly ILog mLogPerf = LogManager.GetLogger("sync-perf");
    }
}
