/*
 * Deletes leftover .tmp files under the cache folder, breadth first, and returns how many were
 * removed. Files written within the grace period are kept. Cancellation stops the walk before the
 * next folder is processed and returns the count so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Codice.CM.PlasticCacheServer
{
    public static class DeleteCacheTmpFiles
    {
        public static int Delete(string cachePath, TimeSpan tmpFileGracePeriod, CancellationToken cancellationToken)
        {
            int deleted = 0;

            if (!Directory.Exists(cachePath))
                return deleted;

            // Add a grace period to avoid deleting tmp files that are currently in use
            DateTime minPermittedDate = DateTime.UtcNow.Subtract(tmpFileGracePeriod);

            // A queue instead of recursion keeps deep folder trees off the call stack.
            var dirs = new Queue<string>();
            dirs.Enqueue(cachePath);

            while (dirs.Count > 0)
            {
                string dir = dirs.Dequeue();

                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                foreach (string subDir in Directory.GetDirectories(dir))
                    dirs.Enqueue(subDir);

                foreach (string file in Directory.GetFiles(dir, "*.tmp"))
                {
                    // With a grace period of 10 minutes, a file last written 5 minutes ago is
                    // newer than the cutoff and survives.
                    if (File.GetLastWriteTimeUtc(file) > minPermittedDate)
                    {
                        continue;
                    }

                    if (TryDeleteFile(file))
                        deleted += 1;
                }
            }

            return deleted;
        }

        static bool TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);

                return true;
            }
            catch (Exception ex)
            {
                if (!File.Exists(path))
                {
                    // If the file doesn't exist, it doesn't matter if we couldn't delete it. Just exit.
                    mLog.DebugFormat(
                        "File {0} cannot be deleted because it no longer exists.", path);
                    // A file removed by someone else still counts in the returned total.
                    return true;
                }

                // Locked or protected files are left for a later run and do not stop the walk.
                mLog.DebugFormat(
                    "File {0} cannot be deleted. Error:{1}", path, ex.Message);
                return false;
            }
        }

        static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger("Proxy");
    }
}
