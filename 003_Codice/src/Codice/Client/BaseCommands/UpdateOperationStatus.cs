namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Progress of an update as its notifier reports it: files and bytes to update and updated.
    /// A value: each notifier keeps its own copy (UpdateNotifier sets fields on a fresh one).
    /// </summary>
    public struct UpdateOperationStatus
    {
        public long TotalFiles;
        public long UpdatedFiles;
        public long TotalSize;
        public long UpdatedSize;
        public bool IsCalculating;
        public bool IsFinished;
    }
}
