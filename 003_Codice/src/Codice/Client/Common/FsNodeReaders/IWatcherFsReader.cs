using System;

namespace Codice.Client.Common.FsNodeReaders
{
    public interface IWatcherFsReader
    {
        void Shutdown();
        void Close();
        bool IsWatchLimitReached();
        bool HasBeenChangesSince(DateTime utcDate);
        void StartWatching();
    }
}
