/*
 * Runs the I/O benchmarks chosen in IOStatsParameters and reports each result as a formatted line
 * through the command notifier. Network upload and download tests move the configured megabytes to
 * or from a repository server in packets, time the calls with Environment.TickCount and report
 * Mbps. The disk test writes files of up to 100 MB into an empty scratch folder, reads them back,
 * reports MB/s for each pass and deletes the folder. System counter sampling is handed to
 * SystemPerformanceStation. mInfoHandler is set only in PerformNetworkTests, so the internal
 * upload and download methods depend on that call first.
 */
using System;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.Client.BaseCommands.Download;
using Codice.Client.Commands;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer;
using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.Client.BaseCommands
{
    public class IOStatsCmdImpl : CmdImpl
    {
        public IOStatsCmdImpl(ICmdNotifier notifier, IOStatsParameters parameters) : base(notifier)
        {
            mParameters = parameters;
        }

        public void PerformTests()
        {
            // Network tests run only when upload or download is selected and the server name is
            // non-empty.
            if (mParameters.HasNetworkTestsToExecute() && mParameters.CanExecuteNetworkTests())
                PerformNetworkTests();

            if (mParameters.PerformDiskTest)
                PerformDiskTest();

            if (mParameters.HasToShowSystemUsage())
            {
                // Under Mono the counter sampling is refused; because it is the last step, the
                // network and disk tests have already run.
                if (mParameters.IsRunningUnderMono)
                {
                    mCmdNotifier.NotifyError(
                        "System performance usage not available on non-windows platforms.");
                    return;
                }

                SystemPerformanceStation monitor = new SystemPerformanceStation(mParameters, mCmdNotifier);
                monitor.PerformTest();
            }
        }

        void PerformNetworkTests()
        {
            // An empty server was already rejected by CanExecuteNetworkTests; a null one ends here
            // without a message.
            if (mParameters.RepositoryServer == null)
                return;

            // Every later Download and NetworkBenchmarkUpload call goes through this handler.
            mInfoHandler = Codice.Client.Common.CmConnection.Get().GetInfoHandler(mParameters.RepositoryServer);

            mCmdNotifier.NotifyMessage(
                string.Format("Performing network tests with server: {0}. Please wait...",
                    Codice.Client.Common.ResolveServer.ToDisplayString( mParameters.RepositoryServer)));

            // Within each iteration the upload runs before the download, and each prints its own
            // result line.
            for (int i = 0; i < mParameters.NetworkIterations; i++)
            {
                if (mParameters.NetworkIterations > 1)
                {
                    //Extra CRLF to split by trying count, only if number of tries
                    //is bigger that one.
                    mCmdNotifier.NotifyMessage(string.Empty);
                }

                if (mParameters.PerformNetworkUpload)
                {
                    PerformNetworkUpload();
                }

                if (mParameters.PerformNetworkDownload)
                {
                    PerformNetworkDownload();
                }
            }

            mCmdNotifier.NotifyMessage(string.Empty);
        }

        internal void PerformNetworkDownload()
        {
            // With the defaults, 16 MB in 4 MB packets gives 4 packets and no remainder; 10 MB
            // would give 2 packets plus a 2 MB remainder.
            int packetsToDownload = mParameters.NumOfMBytesToTransfer / mParameters.PacketSizeInMBytes;
            int leftOver = mParameters.NumOfMBytesToTransfer % mParameters.PacketSizeInMBytes;
            // When the total equals one packet, the remainder is set to the whole size and no
            // whole packet is sent. For example, 4 MB with 4 MB packets downloads 4 MB once.
            if (packetsToDownload == 1 && leftOver == 0)
            {
                packetsToDownload = 0;
                leftOver = mParameters.NumOfMBytesToTransfer;
            }

            // Only the download calls fall between the two TickCount reads, so the elapsed time is
            // in milliseconds of transfer.
            long startTime = Environment.TickCount;

            for (int i = 0; i < packetsToDownload; i++)
                this.Download(mParameters.PacketSizeInMBytes);

            if (leftOver > 0)
                this.Download(leftOver);

            long totalMiliseconds = Environment.TickCount - startTime;

            // Speed is worked out from the total NumOfMBytesToTransfer, not per packet or per
            // iteration.
            string networkSpeedValue =
                GetNetworkSpeedInMbps(totalMiliseconds);

            string elapsedTimeValue = totalMiliseconds.ToString() + "ms.";
            string amountTransferred = mParameters.NumOfMBytesToTransfer.ToString() + "MB";

            string server = string.Format("Server: {0}",
                Codice.Client.Common.ResolveServer.ToDisplayString(mParameters.RepositoryServer));

            mCmdNotifier.NotifyMessage(
                string.Format(mNetworkFormat, DOWNLOAD_SPEED, networkSpeedValue,
                    TIME_DOWNLOAD, amountTransferred, elapsedTimeValue, server));
        }

        void Download(int size)
        {
            // The payload is discarded; only the time of the call matters. A received packet's
            // buffer is released at once, while a failed call leaves data null and the exception
            // propagates.
            Codice.CM.Common.Serialization.DataPacket data = null;
            try
            {
                data = mInfoHandler.NetworkBenchmarkDownload(size);
            }
            finally
            {
                if (data != null)
                    data.ReleaseBuffer();
            }
        }

        internal void PerformNetworkUpload()
        {
            int packetsToUpload = mParameters.NumOfMBytesToTransfer / mParameters.PacketSizeInMBytes;
            int leftOver = mParameters.NumOfMBytesToTransfer % mParameters.PacketSizeInMBytes;
            // The same rule as the download applies: a total of exactly one packet is sent once as
            // the remainder packet of the whole size.
            if (packetsToUpload == 1 && leftOver == 0)
            {
                packetsToUpload = 0;
                leftOver = mParameters.NumOfMBytesToTransfer;
            }

            // Both packets are built before the clock starts, so building them is not timed, and
            // the full-size packet is reused for every upload.
            DataPacket packetToSend =
                DataPacket.GetIOStatsDataPacket(mParameters.PacketSizeInMBytes);

            DataPacket packetToSendParcial = null;

            if (leftOver > 0)
                packetToSendParcial = DataPacket.GetIOStatsDataPacket(leftOver);

            long startTime = Environment.TickCount;

            for (int i = 0; i < packetsToUpload; i++)
                mInfoHandler.NetworkBenchmarkUpload(packetToSend);

            // Do the uploading of the last part of the packet
            if (leftOver > 0 && packetToSendParcial != null)
                mInfoHandler.NetworkBenchmarkUpload(packetToSendParcial);

            long totalMiliseconds = Environment.TickCount - startTime;

            string networkSpeedValue =
                GetNetworkSpeedInMbps(totalMiliseconds);

            string elapsedTimeValue = totalMiliseconds.ToString() + "ms.";
            string amountTransferred = mParameters.NumOfMBytesToTransfer.ToString() + "MB";

            string server = string.Format("Server: {0}",
                Codice.Client.Common.ResolveServer.ToDisplayString(mParameters.RepositoryServer));

            mCmdNotifier.NotifyMessage(
                string.Format(mNetworkFormat, UPLOAD_SPEED, networkSpeedValue,
                    TIME_UPLOAD, amountTransferred, elapsedTimeValue, server));
        }

        /// <summary>
        /// For example, 16 MB in 2000 ms is 8 MB/s, reported as "64.00 Mbps." by multiplying by 8
        /// bits per byte.
        /// </summary>
        string GetNetworkSpeedInMbps(long totalMiliseconds)
        {
            double speedMBytesPerSec =
                GetSpeedInMbytes(
                    totalMiliseconds, mParameters.NumOfMBytesToTransfer);

            // returning mEGAbits per sec
            return string.Format("{0:F2} Mbps.",
                (speedMBytesPerSec * 8));
        }

        double GetDiskSpeed(long totalMiliseconds)
        {
            return GetSpeedInMbytes(
                totalMiliseconds, mParameters.DiskSizeInMBytes);
        }

        /// <summary>
        /// Uses double division. A 0 ms reading gives infinity rather than an exception, and 512 MB
        /// in 4000 ms gives 128.
        /// </summary>
        double GetSpeedInMbytes(
            long totalMiliseconds, int baseSizeInMBytes)
        {
            double totalSeconds = totalMiliseconds / 1000.0;

            double speedMBytesPerSec =
                baseSizeInMBytes / totalSeconds;

            return speedMBytesPerSec;
        }

        void PerformDiskTest()
        {
            string diskTestFolder = string.Empty;

            // With no path given, the scratch folder goes under the system temp path. A given path
            // must already exist, and the scratch folder is created inside it.
            if (mParameters.DiskTestPath == null ||
                mParameters.DiskTestPath == string.Empty)
                diskTestFolder = Path.Combine(
                    Path.GetTempPath(), IOStatsParameters.DISK_TEST_FOLDER_NAME);
            else
            {
                if (!Directory.Exists(
                    mParameters.DiskTestPath))
                    throw new CmException("DIRECTORY_NOT_EXIST",
                        mParameters.DiskTestPath);

                diskTestFolder = Path.Combine(
                    mParameters.DiskTestPath, IOStatsParameters.DISK_TEST_FOLDER_NAME);
            }

            // Any failure while checking or creating the folder is reported as one CmException
            // naming the folder.
            try
            {
                if (!Directory.Exists(diskTestFolder))
                    Directory.CreateDirectory(diskTestFolder);
            }
            catch
            {
                throw new CmException("CANNOT_CREATE_IOSTATS_FOLDER",
                    diskTestFolder);
            }

            // The finally removes the scratch folder and its contents in every outcome, including
            // when the size or emptiness checks throw.
            try
            {
                if (!CheckDriveSize(diskTestFolder))
                    throw new CmException("NOT_ENOUGH_DISK_SIZE_IOSTATS_FOLDER",
                        diskTestFolder);

                // The read pass reads every entry in this folder, so it must start empty for the
                // read to cover only the files the write pass creates.
                if (Directory.GetFileSystemEntries(diskTestFolder).Length != 0)
                    throw new CmException("NOT_EMPTY_IOSTATS_FOLDER",
                        diskTestFolder);

                DoDiskTest(diskTestFolder);
            }
            finally
            {
                RemoveDiskTestFolder(diskTestFolder);
            }
        }

        /// <summary>
        /// A failure to delete is turned into a CmException naming the folder.
        /// </summary>
        void RemoveDiskTestFolder(string candidatePath)
        {
            try
            {
                if (Directory.Exists(candidatePath))
                    Directory.Delete(candidatePath, true);
            }
            catch
            {
                throw new CmException("CANNOT_REMOVE_IOSTATS_FOLDER",
                    candidatePath);
            }
        }

        /// <summary>
        /// Under Mono no free-space check is made; the Linux variant always returns true.
        /// </summary>
        bool CheckDriveSize(string candidatePath)
        {
            if (mParameters.IsRunningUnderMono)
                return CheckDriveSizeLinux(candidatePath);

            return CheckDriveSizeWindows(candidatePath);
        }

        bool CheckDriveSizeLinux(string candidatePath)
        {
            return true;
        }

        /// <summary>
        /// Matches the folder's root against each drive's root directory. On Windows both are
        /// upper-cased so letter case does not block a match. If no drive matches, the result is
        /// false and the caller reports too little disk space.
        /// </summary>
        bool CheckDriveSizeWindows(string candidatePath)
        {
            DriveInfo[] drives = DriveInfo.GetDrives();

            string rootDirectory = Directory.GetDirectoryRoot(candidatePath);

            if (PlatformIdentifier.IsWindows())
                rootDirectory = rootDirectory.ToUpper();

            foreach (DriveInfo drive in drives)
            {
                string candidateDrive = drive.RootDirectory.FullName;

                if (PlatformIdentifier.IsWindows())
                    candidateDrive = candidateDrive.ToUpper();

                if (candidateDrive.Equals(rootDirectory))
                    return IsEnoughFreeSpace(drive);
            }
            return false;
        }

        /// <summary>
        /// Requires strictly more free space than the test size plus the 300 MB margin; for the
        /// default 512 MB that is more than 812 MB, or 851,443,712 bytes.
        /// </summary>
        bool IsEnoughFreeSpace(DriveInfo driveInfo)
        {
            long driveFreeSpace = driveInfo.AvailableFreeSpace;

            long diskTestSizeConverted = IOStatsUtils.ConvertToBytes(mParameters.DiskSizeInMBytes);
            long diskTestSizeGap = IOStatsUtils.ConvertToBytes(IOStatsParameters.DISK_SIZE_GAP_FOR_TEST_IN_MBYTES);

            return driveFreeSpace > (diskTestSizeConverted + diskTestSizeGap);
        }

        void DoDiskTest(string candidatePath)
        {
            mCmdNotifier.NotifyMessage(
                string.Format("Performing disk speed test on path: {0}. Please wait...",
                    candidatePath));

            DoDiskWriteTest(candidatePath);

            DoDiskReadTest(candidatePath);
        }

        void DoDiskWriteTest(string candidatePath)
        {
            // Splits the total into 100 MB files. 512 MB gives 5 whole files plus one of 12 MB, 6
            // in all; 500 MB gives exactly 5, and leftover is then set to 100 so the last file is
            // a full 100 MB.
            int filesToCreate = mParameters.DiskSizeInMBytes / 100;
            int leftOver = mParameters.DiskSizeInMBytes % 100;
            if (leftOver > 0)
                filesToCreate++;

            if (leftOver == 0)
                leftOver = 100;

            // Each file is described as a DownloadFileInfo with only its path meaningful, so
            // ObjectDataWriter can write it. These are built before timing starts.
            DownloadFileInfo[] downloadFileInfo = new DownloadFileInfo[filesToCreate];

            for (int i = 0; i < filesToCreate; i++)
            {
                downloadFileInfo[i] = new DownloadFileInfo(
                    null, RepId.Invalid, -1, -1, HashInfo.Empty, EnumRevisionType.enDirectory,
                    false, Path.Combine(candidatePath, string.Format("iostats_{0}", i)), false);
                downloadFileInfo[i].error = string.Empty;
            }

            long startTime = Environment.TickCount;

            for (int i = 0; i < filesToCreate; i++)
            {
                // Only the last file takes the remainder size; every other file is 100 MB.
                if (i == filesToCreate - 1)
                {
                    WriteFile(downloadFileInfo[i], leftOver);
                    continue;
                }

                WriteFile(downloadFileInfo[i], 100);
            }

            long totalMiliseconds = Environment.TickCount - startTime;

            string diskSpeedActual =
                GetDiskSpeed(totalMiliseconds).ToString() + " MB/s.";

            string elapsedTimeValue = totalMiliseconds.ToString() + " ms.";
            string amountToWrite = mParameters.DiskSizeInMBytes.ToString() + "MB";

            mCmdNotifier.NotifyMessage(
                string.Format(mDiskFormat, DISK_WRITE_SPEED, diskSpeedActual,
                                    TIME_WRITE, amountToWrite, elapsedTimeValue));
        }

        void WriteFile(
            DownloadFileInfo downloadFileInfo, int sizeInMBytes)
        {
            // A 100 MB file is 104,857,600 bytes. The content array is built inside the timed
            // loop, so filling it counts toward the write time.
            int bytesToWrite = sizeInMBytes * 1024 * 1024;

            byte[] content = GenerateData(bytesToWrite);

            // The writer is used in a fixed order: Open, Append all bytes, Close, then
            // ReleaseLock.
            ObjectDataWriter writer = ObjectDataWriter.Build(downloadFileInfo, null);

            writer.Open();
            writer.Append(content, bytesToWrite, true);
            writer.Close();
            writer.ReleaseLock();
        }

        /// <summary>
        /// Every byte is set to 1; the array is as large as the whole file.
        /// </summary>
        byte[] GenerateData(long size)
        {
            byte[] data = new byte[size];
            for (long i = 0; i < size; i++)
            {
                data[i] = 1;
            }
            return data;
        }

        void DoDiskReadTest(string candidatePath)
        {
            // After the write pass, these entries are exactly the iostats_ files, so the bytes
            // read equal DiskSizeInMBytes.
            string[] filesToRead = Directory.GetFileSystemEntries(candidatePath);

            long startTime = Environment.TickCount;

            foreach (string file in filesToRead)
            {
                ReadFile(file);
            }
            long totalMiliseconds = Environment.TickCount - startTime;

            string diskSpeedActual =
                GetDiskSpeed(totalMiliseconds).ToString() + " MB/s.";

            string elapsedTimeValue = totalMiliseconds.ToString() + " ms.";
            string amountRead = mParameters.DiskSizeInMBytes.ToString() + "MB";

            mCmdNotifier.NotifyMessage(
                string.Format(mDiskFormat, DISK_READ_SPEED, diskSpeedActual,
                                    TIME_READ, amountRead, elapsedTimeValue));
        }

        /// <summary>
        /// Reads the whole file in chunks no larger than MAX_FRAGMET_SIZE into a buffer taken from
        /// the shared pool. The data is discarded, and the finally returns the buffer even if a
        /// read throws.
        /// </summary>
        static void ReadFile(string file)
        {
            using (FileStream fs = new FileStream(
                file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                    (fs.Length < BaseServices.MAX_FRAGMET_SIZE) ?
                    (int)fs.Length :
                    (int)BaseServices.MAX_FRAGMET_SIZE);

                try
                {
                    while (fs.Position < fs.Length)
                        fs.Read(buffer, 0, buffer.Length);
                }
                finally
                {
                    FlexibleBufferPool.Shared.ReturnBuffer(buffer);
                }
            }
        }

        /// <summary>
        /// Set by PerformNetworkTests and used by all network transfers.
        /// </summary>
        IInfoHandler mInfoHandler;
        IOStatsParameters mParameters;

        const string DOWNLOAD_SPEED = "Download speed";
        const string UPLOAD_SPEED = "Upload speed";
        const string TIME_DOWNLOAD = "Time downloading";
        const string TIME_UPLOAD = "Time uploading";

        const string DISK_READ_SPEED = "Disk read speed";
        const string DISK_WRITE_SPEED = "Disk write speed";
        const string TIME_READ = "Time reading";
        const string TIME_WRITE = "Time writing";

        /// <summary>
        /// Columns are: test label, speed, time label, amount, elapsed time and server; a negative
        /// width left-aligns its field.
        /// </summary>
        string mNetworkFormat = "{0, -14} = {1, -11} {2, 16} {3, 5} = {4, -11} {5, -30}";
        /// <summary>
        /// Same layout as the network format but without the server column.
        /// </summary>
        string mDiskFormat = "{0, -16} = {1, -10} {2, 12} {3, 6} = {4}";
    }
}
