/*
 * Moves a directory or a file, allowing up to five attempts with a 200 ms pause after each failed
 * one, and logs every failure.
 */
using System;
using System.IO;
using System.Threading;

using Codice.LogWrapper;

namespace VcsTray.CloudDrive
{
    internal static class MoveWithRetries
    {
        internal static void Move(
            string oldPath,
            string newPath)
        {
            for (int i = 1; i <= MAX_RETRIES; i++)
            {
                try
                {
                    // Checked on every attempt, so a path that is not an existing directory falls
                    // through to File.Move.
                    if (Directory.Exists(oldPath))
                    {
                        Directory.Move(oldPath, newPath);
                        return;
                    }

                    File.Move(oldPath, newPath);
                    return;
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error moving from '{0}' to '{1}' ({2}/{3}). {4}",
                        oldPath, newPath, i, MAX_RETRIES, ex.Message);

                    // On the fifth failure the caught exception is rethrown with its stack intact.
                    // Earlier failures sleep and loop again.
                    if (i == MAX_RETRIES)
                        throw;

                    Thread.Sleep(RETRY_COOLDOWN_MS);
                    continue;
                }
            }
        }

        const int MAX_RETRIES = 5;
        const int RETRY_COOLDOWN_MS = 200;

        static readonly ILog mLog = LogManager.GetLogger("CloudDrive");
    }
}
