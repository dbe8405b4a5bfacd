/*
 * Contract for progress reporting: set the total work count, set the current element from
 * ProgressEventArgs, and signal progress.
 */
namespace Codice.Client.Commands
{
    public interface IProgressNotifier
    {
        void SetProgressElement(ProgressEventArgs e);
        void NotifyProgress();

        void SetProgressTotalWork(int totalElements);
    }
}
