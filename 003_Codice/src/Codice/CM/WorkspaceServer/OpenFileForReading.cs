/*
 * Opens workspace tree files for reading with a short retry loop, and turns read failures into
 * exceptions for callers to throw. Open returns null for a missing or empty file, and otherwise a
 * stream positioned at its start.
 */
using System;
using System.IO;
using System.Threading;

using Codice.LogWrapper;
using Codice.Client.Common;

namespace Codice.CM.WorkspaceServer
{
    internal static class OpenFileForReading
    {
        internal static FileStream Open(string file)
        {
            int retries = 0;

            // File existence is checked again on each attempt, so a file deleted between retries
            // makes the call return null instead of retrying.
            while (true)
            {
                if (!File.Exists(file))
                    return null;

                FileStream filestream = null;

                try
                {
                    filestream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, FILESTREAM_BUFFER);

                    // An empty file is treated like a missing one: it is closed and null is
                    // returned.
                    if (filestream.Length == 0)
                    {
                        filestream.Close();
                        return null;
                    }

                    filestream.ReadByte(); // for checking if it's used by an async download (BINARIES_UPDATED_CORRECTLY)
                    // The stream is rewound after the probe byte, so callers read from the first
                    // byte.
                    filestream.Position = 0;
                    return filestream;
                }
                catch (Exception ex)
                {
                    if (filestream != null)
                        filestream.Close();

                    retries++;

                    mLog.ErrorFormat("Workspace tree file '{0}' cannot be openned. Error:{1}", file, ex.Message);

                    // Attempts 1 to 4 each log and wait 20 ms, about 80 ms in total. The fifth
                    // failure rethrows the original exception.
                    if (retries >= MAX_RETRIES)
                        throw;

                    Thread.Sleep(20);
                    continue;
                }
            }
        }

        /// <summary>
        /// Returns the exception rather than throwing it. ThreadAbortException and
        /// NEWER_WORKSPACE_VERSION come back unchanged; anything else is wrapped as WKTREE_CORRUPT
        /// with wkPath.
        /// </summary>
        internal static Exception HandleReadingException(
            Exception ex, string wkPath, string readType)
        {
            mLog.ErrorFormat(
                "Error reading {0} for '{1}'. {2}",
                readType, wkPath, ex.Message);

            mLog.DebugFormat(ex.StackTrace);

            if (ex is System.Threading.ThreadAbortException)
            {
                return ex;
            }

            if (ex is CmClientException &&
                ((CmClientException)ex).KeyMessage == "NEWER_WORKSPACE_VERSION")
                return ex;

            return new CmClientException(
                ex,
                "WKTREE_CORRUPT",
                wkPath);
        }

        const int MAX_RETRIES = 5;
        const int FILESTREAM_BUFFER = 81920;
        static readonly ILog mLog = LogManager.GetLogger("WorkspaceDataStore");
    }
}
