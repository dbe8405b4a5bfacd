using System;

namespace Codice.Client.Common.FsNodeReaders
{
    public interface IWatcherFsReader : FsReader.IFsNodeReader
    {
        void Shutdown();
        void Close();
        bool IsWatchLimitReached();
        bool HasBeenChangesSince(DateTime utcDate);
        void StartWatching();
    }
}
