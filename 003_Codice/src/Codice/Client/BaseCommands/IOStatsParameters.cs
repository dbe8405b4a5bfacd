/*
 * Holds the options for the I/O stats command with their defaults: 16 MB sent in 4 MB packets
 * once, a 512 MB disk test, and system counters shown for 5 seconds at 1 second intervals. Each
 * Set method parses a string argument value. It throws CmException INVALID_PARAMETER when the
 * value is not an integer, or INVALID_PARAMETER_RANGE with the argument name and the bounds when
 * it is out of range. The query methods tell IOStatsCmdImpl which tests to run. The server and the
 * Mono flag are fixed at construction.
 */
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class IOStatsParameters
    {
        public string RepositoryServer { get { return mRepServer; } }
        public bool IsRunningUnderMono { get { return mRunningUnderMono; } }

        public string DiskTestPath = string.Empty;
        public bool PerformNetworkUpload = false;
        public bool PerformNetworkDownload = false;
        public bool PerformDiskTest = false;
        public bool SystemNetworkUsage = false;
        public bool SystemDiskUsage = false;

        public int NumOfMBytesToTransfer = 16;
        public int PacketSizeInMBytes = 4;
        public int NetworkIterations = 1;
        public int DiskSizeInMBytes = 512;

        public int SystemUsageDisplayTimeInSeconds = 5;
        public int SystemUsageDisplayTimeIntervalInSeconds = 1;

        public IOStatsParameters(string repServer)
        {
            mRepServer = repServer;
            // The platform is checked once here; later checks read this stored value.
            mRunningUnderMono = PlatformIdentifier.IsRunningUnderMono();
        }

        public void SetPacketSize(string sizeArg, string sizeValue)
        {
            int sizeValueInt = GetIntValue(sizeArg, sizeValue);

            // Packets may be 1 to 4 MB.
            if (sizeValueInt < 1 || sizeValueInt > MAX_PACKET_SIZE_IN_MBYTES)
                throw new CmException("INVALID_PARAMETER_RANGE", sizeArg,
                    1, MAX_PACKET_SIZE_IN_MBYTES);

            PacketSizeInMBytes = sizeValueInt;
        }

        public void SetNetDataSize(string dataSizeArg, string dataSizeValue)
        {
            int dataSizeValueInt = GetIntValue(dataSizeArg, dataSizeValue);

            // The total network transfer must be 4 to 2048 MB.
            if (dataSizeValueInt < MIN_NETWORK_DATA_IN_MBYTES ||
                dataSizeValueInt > MAX_NETWORK_DATA_IN_MBYTES)
                throw new CmException("INVALID_PARAMETER_RANGE", dataSizeArg,
                    MIN_NETWORK_DATA_IN_MBYTES, MAX_NETWORK_DATA_IN_MBYTES);

            NumOfMBytesToTransfer = dataSizeValueInt;
        }

        public void SetDiskDataSize(string diskSizeArg, string diskSizeValue)
        {
            int diskSizeValueInt = GetIntValue(diskSizeArg, diskSizeValue);

            // The disk test size must be 100 to 4096 MB.
            if (diskSizeValueInt < MIN_DISK_SIZE_IN_MBYTES ||
                diskSizeValueInt > MAX_DISK_SIZE_IN_MBYTES)
                throw new CmException("INVALID_PARAMETER_RANGE", diskSizeArg,
                    MIN_DISK_SIZE_IN_MBYTES, MAX_DISK_SIZE_IN_MBYTES);

            DiskSizeInMBytes = diskSizeValueInt;
        }

        public void SetNetworkTestIterations(string retriesArg, string retriesValue)
        {
            int retriesValueInt = GetIntValue(retriesArg, retriesValue);

            if (retriesValueInt < 1 || retriesValueInt > MAX_NETWORK_RETRIES)
                throw new CmException("INVALID_PARAMETER_RANGE", retriesArg,
                    1, MAX_NETWORK_RETRIES);

            NetworkIterations = retriesValueInt;
        }

        /// <summary>
        /// int.TryParse fails on null, empty or non-integer text, and that failure becomes
        /// INVALID_PARAMETER naming the argument.
        /// </summary>
        int GetIntValue(string argument, string argumentValue)
        {
            int value;
            if (!int.TryParse(argumentValue, out value))
                throw new CmException("INVALID_PARAMETER", argument);
            return value;
        }

        public void SetSystemDisplayTime(
            string displayTimeArg, string displayTimeValue)
        {
            int displayTimeValueInt = GetIntValue(displayTimeArg, displayTimeValue);

            // Sampling may last 1 to 3600 seconds.
            if (displayTimeValueInt < 1 || displayTimeValueInt > MAX_SYSTEM_USAGE_DISPLAY_TIME)
                throw new CmException("INVALID_PARAMETER_RANGE", displayTimeArg,
                    1, MAX_SYSTEM_USAGE_DISPLAY_TIME);

            SystemUsageDisplayTimeInSeconds = displayTimeValueInt;
        }

        public void SetSystemDisplayTimeInterval(
            string displayTimeIntArg, string displayTimeIntValue)
        {
            int displayTimeIntValueInt = GetIntValue(displayTimeIntArg, displayTimeIntValue);

            // The interval may be 1 to 60 seconds. The number of samples is the display time
            // divided by it with integer division, so 5 seconds every 2 gives 2 samples, and an
            // interval longer than the time gives none.
            if (displayTimeIntValueInt < 1 ||
                displayTimeIntValueInt > MAX_SYSTEM_USAGE_DISPLAY_TIME_INTERVAL)
                throw new CmException("INVALID_PARAMETER_RANGE", displayTimeIntArg,
                        1, MAX_SYSTEM_USAGE_DISPLAY_TIME_INTERVAL);

            SystemUsageDisplayTimeIntervalInSeconds = displayTimeIntValueInt;
        }

        /// <summary>
        /// Checks only that something is selected; whether a server is set is left to
        /// CanExecuteNetworkTests.
        /// </summary>
        public bool HasTestsToExecute()
        {
            return (HasNetworkTestsToExecute() ||
               this.PerformDiskTest ||
               this.SystemDiskUsage ||
               this.SystemNetworkUsage);
        }

        public bool HasNetworkTestsToExecute()
        {
            return PerformNetworkDownload || PerformNetworkUpload;
        }

        /// <summary>
        /// A null or empty server name disables the network tests.
        /// </summary>
        public bool CanExecuteNetworkTests()
        {
            if (mRepServer == null || mRepServer == string.Empty)
                return false;

            return true;
        }

        public bool HasToShowSystemUsage()
        {
            return SystemNetworkUsage || SystemDiskUsage;
        }

        const int MAX_PACKET_SIZE_IN_MBYTES = 4;
        const int MIN_NETWORK_DATA_IN_MBYTES = 4;
        const int MAX_NETWORK_DATA_IN_MBYTES = 2048;
        const int MAX_NETWORK_RETRIES = 100;

        internal const int MAX_DISK_SIZE_IN_MBYTES = 4096;
        internal const int MIN_DISK_SIZE_IN_MBYTES = 100;
        internal const int MAX_SYSTEM_USAGE_DISPLAY_TIME = 3600;
        internal const int MAX_SYSTEM_USAGE_DISPLAY_TIME_INTERVAL = 60;

        internal const string DISK_TEST_FOLDER_NAME = "PlasticSCM_IOStats";
        /// <summary>
        /// Extra free space, in MB, required beyond the disk test size.
        /// </summary>
        internal const int DISK_SIZE_GAP_FOR_TEST_IN_MBYTES = 300;

        readonly string mRepServer;
        readonly bool mRunningUnderMono;
    }
}
