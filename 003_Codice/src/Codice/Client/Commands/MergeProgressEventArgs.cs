/*
 * Progress event data for merges, adding a conflict, a status and current and total counters.
 */
namespace Codice.Client.Commands
{
    public class MergeProgressEventArgs : ProgressEventArgs
    {
        public CM.Common.Merge.FileConflict FileConflict;
        public MergeProgressStatus Status;
        public int Current;
        public int Total;
    }
}
