/*
 * Uploads a list of bindings files for one repository to a server, reusing one pooled buffer for
 * every file. FromFiles takes the buffer, fills it from each file through ReadBindingsFile, skips
 * files that read as empty or fail, and uploads the rest one by one; the buffer returns to the
 * pool in finally, even if an upload throws.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace VcsTray.Vfs.Ml
{
    internal static class UploadBindings
    {
        internal static void FromFiles(
            string server,
            RepId repId,
            List<string> filePaths)
        {
            IItemHandler handler = CmConnection.Get().GetItemHandler(server);
            ObjectDataInfoWithSize bindingsFileInfo = new();
            // At most this many bytes (4 MiB) are read from each file.
            var bufferSize = 4194304;
            var buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(bufferSize);
            // Each file is sent whole as a single, final segment.
            bindingsFileInfo.bLastSegment = true;
            bindingsFileInfo.Data = buffer;

            try
            {
                var importedFileCount = 0;
                foreach (var bindingsFile in filePaths)
                {
                    bindingsFileInfo.Length = ReadBindingsFile(
                        bindingsFile, bindingsFileInfo.Data, bufferSize);

                    // Both -1 from a read error and 0 from an empty file skip the upload and leave
                    // the count unchanged.
                    if (bindingsFileInfo.Length <= 0)
                        continue;

                    handler.UploadBindingsFile(repId, bindingsFileInfo);

                    importedFileCount++;
                }

                mLog.InfoFormat("Bindings files uploaded: {0}.", importedFileCount);
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        private static int ReadBindingsFile(string filePath, byte[] buffer, int bufferSize)
        {
            try
            {
                using (var fileStream = File.OpenRead(filePath))
                {
                    // Returns the bytes actually read, fewer than bufferSize when the file ends
                    // sooner, instead of throwing at end of stream.
                    return fileStream.ReadAtLeast(buffer.AsSpan(0, bufferSize), bufferSize, false);
                }
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "There was an error reading bindings file for upload '{0}'. {1}",
                    filePath, e.Message);
                mLog.DebugFormat("StackTrace:{0}{1}",
                    System.Environment.NewLine, e.StackTrace);
                // The caller treats -1 as "skip this file".
                return -1;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("PredictiveDownloadGenerateMlBindings");
    }
}
