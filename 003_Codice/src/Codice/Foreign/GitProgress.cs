/*
 * Adapters that expose LibGit2Sharp progress counters through SyncPhase.IStatusProvider. A
 * SyncPhase built on one reads live values on every Total or Current access instead of being
 * updated. Download progress counts received objects, pack creation counts written objects, and
 * upload progress counts bytes.
 */
namespace Codice.Foreign
{
    internal class DownloadPackageProgress : SyncPhase.IStatusProvider
    {
        internal DownloadPackageProgress(LibGit2Sharp.RemoteConnection remote)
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

        LibGit2Sharp.RemoteConnection mRemote;
    }

    internal class CreatePackageProgress : SyncPhase.IStatusProvider
    {
        internal CreatePackageProgress(LibGit2Sharp.ExportPackBuilder packBuilder)
        {
            mPackBuilder = packBuilder;
            // The total is captured once here, so objects inserted into the pack builder
            // afterwards are not counted.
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

        LibGit2Sharp.ExportPackBuilder mPackBuilder;
        long mTotal;
    }

    internal class UploadPackageProgress : SyncPhase.IStatusProvider
    {
        internal UploadPackageProgress(LibGit2Sharp.RemoteConnection remote)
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

        LibGit2Sharp.RemoteConnection mRemote;
    }
}
