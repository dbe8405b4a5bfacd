using System;
using System.IO;

namespace Codice.CM.WorkspaceServer
{
    /// <summary>Provides advisory locking on a file.</summary>
    public class FileLock
    {
        public FileLock(string lockPath)
        {
            mLockPath = lockPath;
        }

        public bool Lock()
        {
            // Returns false instead of reopening when this instance already holds the lock, so it
            // is not reentrant.
            if (mLockFile != null )
                return false;

            try
            {
                // FileShare.None makes a second opener fail, which is what signals the lock is
                // taken by another handle or process.
                mLockFile = new FileStream(mLockPath, FileMode.OpenOrCreate,
                    FileAccess.Write, FileShare.None, 4096, FileOptions.DeleteOnClose);
            }
            catch ( Exception )
            {
                return false;
            }
            return true;
        }

        public void Unlock()
        {
            if ( mLockFile == null )
                throw new Exception(
                    string.Format("File '{0}' was not locked", mLockPath));

            // The file is removed by the handle itself when it closes, so no later delete can
            // touch a file another holder has created since.
            mLockFile.Close();
            mLockFile = null;
        }

        readonly string mLockPath;
        volatile FileStream mLockFile = null;
    }
}
