/*
 * Fetches the bindings files the server lists for a repository and writes them to a local
 * directory. ToFiles groups the listed files into requests whose sizes add up to at most 4194304
 * bytes. It downloads each group as one packet and hands the packet to WriteBindingsFiles, which
 * saves every file in it under a new random name. The method returns false only when the server
 * lists no files.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

using VcsTray.Vfs.Ml;

namespace VcsTray.Vfs.Ml
{
    internal static class DownloadBindings
    {
        internal static bool ToFiles(string server, RepId repId, string bindingsOutputDir)
        {
            Codice.CM.Interfaces.IItemHandler itemHandler =
                CmConnection.Get().GetItemHandler(server);

            List<FileWithSize> bindings = itemHandler.ListBindingsFiles(repId);
            if (bindings == null || bindings.Count == 0)
                return false;

            int totalDownloadedFiles = 0;

            ulong MAX_PACKET_SIZE = 4194304;
            ulong totalSize = 0;
            List<string> filenamesToDownload = new List<string>();
            foreach (FileWithSize fileWithSize in bindings)
            {
                // Adding this file would push the batch past the limit, so the batch gathered so
                // far is downloaded first and a new batch starts with this file.
                if (totalSize + fileWithSize.Size > MAX_PACKET_SIZE)
                {
                    DataPacket packet = itemHandler.DownloadBindingsFiles(repId,
                        filenamesToDownload);

                    totalDownloadedFiles += WriteBindingsFiles(packet, bindingsOutputDir);

                    totalSize = 0;
                    filenamesToDownload.Clear();
                }

                totalSize += fileWithSize.Size;
                filenamesToDownload.Add(fileWithSize.Name);
            }

            // Sends the last batch, which the loop leaves pending.
            if (filenamesToDownload.Count > 0)
            {
                DataPacket packet = itemHandler.DownloadBindingsFiles(repId,
                    filenamesToDownload);

                totalDownloadedFiles += WriteBindingsFiles(packet, bindingsOutputDir);
            }

            mLog.InfoFormat("Bindings files downloaded: {0} ('{1}').", totalDownloadedFiles,
                bindingsOutputDir);
            return true;
        }

        private static int WriteBindingsFiles(DataPacket packet, string outputDir)
        {
            int writtenFilesCount = 0;

            PacketFileReader fileReader = packet.GetReader();
            PacketFileReader.FileData fileData;
            fileData = new PacketFileReader.FileData();
            int MAX_PACKET_SIZE = 4194304;
            // One pooled buffer, sized to the packet limit, is reused for every file in the packet
            // and is returned in finally.
            byte[] buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(MAX_PACKET_SIZE);
            fileData.Data = buffer;

            try
            {
                while (!fileReader.Eof())
                {
                    int readCount = fileReader.ReadFileData(ref fileData);
                    // Each file gets a new GUID name, so files from earlier downloads into the
                    // same directory are not overwritten.
                    string filePath = Path.Combine(outputDir, Guid.NewGuid() + ".bindings");

                    using (FileStream fs = new FileStream(
                        filePath, FileMode.Create, FileAccess.Write))
                    {
                        fs.Write(fileData.Data, 0, readCount);
                    }

                    writtenFilesCount++;
                }
            }
            catch (Exception ex)
            {
                // A failure stops processing of this packet. Files already written stay on disk
                // and are counted in the result.
                mLog.ErrorFormat("There was an error writing bindings files.");
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
            finally
            {
                fileReader.CloseRead();
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }

            return writtenFilesCount;
        }

        private static readonly ILog mLog = LogManager.GetLogger(
            "PredictiveDownloadGenerateMlBindings");
    }
}
