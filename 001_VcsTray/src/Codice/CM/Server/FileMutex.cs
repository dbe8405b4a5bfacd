/*
 * Locks across processes by locking the first byte of a shared file. The file is opened with
 * ReadWrite sharing, so every holder can open it, and exclusivity comes only from the byte-range
 * lock. While acquired, an instance holds one open stream; it is not reentrant, and Release
 * unlocks and closes that stream. The static Lock and UnLock apply the same byte lock to other
 * streams.
 */
using System;
using System.IO;
using System.Threading;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class FileMutex
    {
        public FileMutex(string file)
        {
            mLockFilePath = file;
        }

        public void WaitOne()
        {
            // A second WaitOne on the same instance throws, whereas TryWaitOne returns false in
            // the same case.
            if (mStream != null)
                throw new Exception("The FileMutex is already acquired.");

            TryWaitOne(Timeout.Infinite);
        }

        public bool TryWaitOne(int timeoutMilliseconds)
        {
            if (mStream != null)
                return false;

            mStream = BuildStream(mLockFilePath);

            if (TryLock(mStream, timeoutMilliseconds))
                return true;

            // On timeout the stream is closed, so a failed attempt leaves no open handle.
            mStream.Close();
            mStream = null;
            return false;
        }

        public void Release()
        {
            UnLock(mStream);

            mStream.Close();
            mStream = null;
        }

        public static void Lock(FileStream stream)
        {
            TryLock(stream, Timeout.Infinite);
        }

        public static void UnLock(FileStream stream)
        {
            stream.Unlock(0, 1);
        }

        const int WAIT_TIME = 15;

        readonly string mLockFilePath;

        volatile FileStream mStream;

        /// <summary>
        /// Polls every 15 ms. elapsedTime counts only the sleeps, so the real wait can exceed the
        /// timeout.
        /// </summary>
        static bool TryLock(FileStream stream, int timeoutMilliseconds)
        {
            int elapsedTime = 0;

            while ((timeoutMilliseconds == Timeout.Infinite)
                || elapsedTime < timeoutMilliseconds)
            {
                try
                {
                    stream.Lock(0, 1);
                    return true;
                }
                catch (IOException)
                {
                    Thread.Sleep(WAIT_TIME);
                    elapsedTime += WAIT_TIME;
                }
            }

            return false;
        }

        static FileStream BuildStream(string path)
        {
            try
            {
                return new FileStream(path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.ReadWrite);
            }
            catch (IOException ex)
            {
                LogManager.GetLogger("FileMutex").Error(
                    "Error trying to create the lock stream: " + ex.Message);

                // A missing parent folder is created and the open retried once; if the folder
                // already exists, the original error is rethrown.
                string parentFolder = Path.GetDirectoryName(path);

                if (Directory.Exists(parentFolder))
                    throw;

                Directory.CreateDirectory(parentFolder);

                return new FileStream(path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.ReadWrite);
            }
        }
    }
}
