namespace Codice.Client.Common.FsNodeReaders
{
    public interface ITestingWatcherFsReader
    {
        void Start();
        void WaitForPendingEvents();
    }
}
