namespace Codice.Client.Commands.CheckIn
{
    /// <summary>
    /// Transferred size and time are read under mLock, so writers must take the same lock for these
    /// reads to be consistent.
    /// </summary>
    public class UploadFileInfo
    {
        protected string mPath;
        protected long mSize;
        protected int mInitTime; //time when started to be uploaded
        protected int mTime; //avg time to upload all the file (times can be > 1 min!)

        protected long mTransferredSize = 0;

        protected object mLock = new object();

        public UploadFileInfo(string path, long size)
        {
            mPath = path;
            mSize = size;
        }

        public string Path { get { return mPath; } }
        public long Size { get { return mSize; } }
        public long TransferredSize { get { lock (mLock) { return mTransferredSize; } } }

        /// <summary>
        /// The stored int time is widened to long.
        /// </summary>
        public long Time { get { lock (mLock) { return mTime; } } }
    }
}
