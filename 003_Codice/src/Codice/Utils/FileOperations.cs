/*
 * Small file helpers: a move that overwrites its destination, a retry loop with doubling delays
 * for operations blocked by file locks, and a reader that leaves the file open to other writers.
 */
using System;
using System.IO;
using System.Threading;

namespace Codice.Utils
{
    public static class FileOperations
    {
        /// <summary>
        /// Passing true lets File.Move overwrite an existing dstPath instead of throwing.
        /// </summary>
        public static void AtomicReplace(string srcPath, string dstPath)
        {
            File.Move(srcPath, dstPath, true);
        }

        /// <summary>
        /// Makes five guarded attempts, sleeping 10, 20, 40, 80 and 160 ms after each failure (310
        /// ms in all), then a sixth unguarded attempt whose exception reaches the caller.
        /// </summary>
        public static void RetryWhileFileIsInUse(Action fileOperation)
        {
            int delay = FIRST_RETRY_DELAY_MS;

            for (int i = 1; i < MAX_ATTEMPTS; i++)
            {
                try
                {
                    fileOperation.Invoke();
                }
                catch (Exception e)
                {
                    // Exceptions other than IO or access errors are rethrown at once, without any
                    // retry.
                    if (!IsFileInUseException(e))
                        throw;

                    Thread.Sleep(delay);
                    delay *= 2 /*this is the "backoff"*/;
                    continue;
                }

                return;
            }

            // let the last attempt raise.
            fileOperation.Invoke();
        }

        public static StreamReader OpenTextWithoutBlockingWriters(string path)
        {
            // Sharing ReadWrite|Delete lets other processes keep writing, renaming or deleting the
            // file while it is read; disposing the returned reader closes the stream.
            return new StreamReader(new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        }

        static bool IsFileInUseException(Exception e)
        {
            return e is IOException || e is UnauthorizedAccessException;
        }

        const int MAX_ATTEMPTS = 6;
        const int FIRST_RETRY_DELAY_MS = 10;
    }
}
