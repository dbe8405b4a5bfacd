namespace Codice.Foreign
{
    /// <summary>
    /// Counts objects received from the remote.
    /// </summary>
    internal class DownloadPackageProgress : SyncPhase.IStatusProvider
    {
        internal DownloadPackageProgress(LibGit2Sharp.Remote remote)
        {
            mRemote = remote;
        }

        public long GetTotal()
        {
            return mRemote.Stats.TotalObjectCount;
        }

        public long GetCurrent()
        {
            return mRemote.Stats.ReceivedObjectCount;
        }

        LibGit2Sharp.Remote mRemote;
    }

    internal class CreatePackageProgress : SyncPhase.IStatusProvider
    {
        internal CreatePackageProgress(LibGit2Sharp.PackBuilder packBuilder)
        {
            mPackBuilder = packBuilder;
            // The total is read once when the object is created.
            mTotal = mPackBuilder.ObjectCount;
        }

        public long GetTotal()
        {
            return mTotal;
        }

        public long GetCurrent()
        {
            return mPackBuilder.Written;
        }

        LibGit2Sharp.PackBuilder mPackBuilder;
        long mTotal;
    }

    /// <summary>
    /// Progress here is in bytes, not objects.
    /// </summary>
    internal class UploadPackageProgress : SyncPhase.IStatusProvider
    {
        internal UploadPackageProgress(LibGit2Sharp.Remote remote)
        {
            mRemote = remote;
        }

        public long GetTotal()
        {
            return mRemote.TotalBytes;
        }

        public long GetCurrent()
        {
            return mRemote.Bytes;
        }

        LibGit2Sharp.Remote mRemote;
    }
}
