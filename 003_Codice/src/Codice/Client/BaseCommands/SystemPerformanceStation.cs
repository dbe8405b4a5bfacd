/*
 * Samples Windows performance counters for network interfaces and physical disks, prints each
 * round of readings and then per-counter averages. The constructor creates two byte-rate counters
 * per instance: sent and received for each interface, read and write for each disk. They are kept
 * in mCountersPerInstance by instance name, with separate name lists for each category.
 * PerformTest takes one discarded round and resets the SystemStationRecorder. It then prints a
 * round every interval and finally prints the averages the recorder built from those rounds.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using Codice.Client.Commands;

namespace Codice.Client.BaseCommands
{
    internal class SystemPerformanceStation
    {
        internal SystemPerformanceStation(
            IOStatsParameters parameters,
            ICmdNotifier notifier)
        {
            mNotifier = notifier;
            mParameters = parameters;

            mRegistry = new SystemStationRecorder();

            // Disk counters are skipped under Mono; IOStatsCmdImpl does not create this class
            // under Mono at all.
            if (mParameters.SystemNetworkUsage)
                InitNetworkCounters();

            if (!mParameters.IsRunningUnderMono && mParameters.SystemDiskUsage)
                InitDiskCounters();

            /* We don't trust that Mono implements correctly WMI classes. The PerformanceCounter
             * implementation is a big woe.
             */
        }

        void InitNetworkCounters()
        {
            PerformanceCounterCategory netCat = new
                PerformanceCounterCategory(NetworkInterfaceCategoryName);

            // Each adapter reported by the category becomes one instance with its own pair of
            // counters.
            string[] instances = netCat.GetInstanceNames();
            foreach (string instance in instances)
            {
                AddNetworkCounters(instance);
            }
        }

        void InitDiskCounters()
        {
            PerformanceCounterCategory diskCat = new
                PerformanceCounterCategory(PhysicalDiskCategoryName);

            string[] instances = diskCat.GetInstanceNames();
            foreach (string instance in instances)
            {
                AddDiskCounters(instance);
            }
        }

        void AddNetworkCounters(string instanceName)
        {
            mNetworkInstances.Add(instanceName);

            // The list is created on first use, so a name found in both categories shares one list
            // holding both pairs.
            if (!mCountersPerInstance.ContainsKey(instanceName))
                mCountersPerInstance.Add(instanceName,
                    new List<PerformanceCounter>());

            PerformanceCounter bytesSentCounter = CreateCounter(
                NetworkInterfaceCategoryName, NetworkBytesSentCounterName, instanceName);

            PerformanceCounter bytesReceivedCounter = CreateCounter(
                NetworkInterfaceCategoryName, NetworkBytesReceivedCounterName, instanceName);

            mCountersPerInstance[instanceName].Add(bytesSentCounter);
            mCountersPerInstance[instanceName].Add(bytesReceivedCounter);
        }

        void AddDiskCounters(string instanceName)
        {
            mDiskInstances.Add(instanceName);

            if (!mCountersPerInstance.ContainsKey(instanceName))
                mCountersPerInstance.Add(instanceName,
                    new List<PerformanceCounter>());

            PerformanceCounter diskReadCounter = CreateCounter(
                PhysicalDiskCategoryName, DiskReadCounterName, instanceName);

            PerformanceCounter diskWriteCounter = CreateCounter(
                PhysicalDiskCategoryName, DiskWriteCounterName, instanceName);

            mCountersPerInstance[instanceName].Add(diskReadCounter);
            mCountersPerInstance[instanceName].Add(diskWriteCounter);
        }

        PerformanceCounter CreateCounter(
            string categoryName, string counterName, string instanceName)
        {
            PerformanceCounter counter = new PerformanceCounter();
            counter.CategoryName = categoryName;
            counter.CounterName = counterName;
            counter.InstanceName = instanceName;
            return counter;
        }

        /// <summary>
        /// Disk stats print before network stats, each group followed by a blank line.
        /// </summary>
        public void PrintAndRecordAllSamples()
        {
            PrintAndRecordDiskCounters();

            mNotifier.NotifyMessage(string.Empty);
            PrintAndRecordNetworkCounters();

            mNotifier.NotifyMessage(string.Empty);
        }

        void PrintAndRecordNetworkCounters()
        {
            if (mNetworkInstances == null || mNetworkInstances.Count == 0)
                return;

            mNotifier.NotifyMessage("Network interface(s) stats:");

            foreach (string instance in mNetworkInstances)
            {
                PrintAndRecordCounterStats(instance);
            }
        }

        void PrintAndRecordDiskCounters()
        {
            if (mDiskInstances == null || mDiskInstances.Count == 0)
                return;

            mNotifier.NotifyMessage("Physical disk(s) stats:");

            foreach (string instance in mDiskInstances)
            {
                PrintAndRecordCounterStats(instance);
            }
        }

        void PrintAndRecordCounterStats(string instanceName)
        {
            List<string> sampleResult = RecordCounterStats(instanceName);

            foreach (string result in sampleResult)
                mNotifier.NotifyMessage(result);
        }

        /// <summary>
        /// Reads each counter once and records the reading in the recorder, which returns the value
        /// to display. Each counter adds a line with the value and its MB/sec form, after a name
        /// line and before a closing blank line.
        /// </summary>
        List<string> RecordCounterStats(string instanceName)
        {
            List<string> entryResult = new List<string>();

            List<PerformanceCounter> cpuCounters =
                    mCountersPerInstance[instanceName];

            // An instance without counters yields an empty list, so nothing is printed for it.
            if (instanceName == null || cpuCounters.Count == 0)
                return entryResult;

            entryResult.Add(string.Format("\tName: {0}", instanceName));

            foreach (PerformanceCounter cpuCounter in cpuCounters)
            {
                // Each NextValue call reads the rate since the previous call on the same counter,
                // which is why the first round is thrown away.
                string counterValue = cpuCounter.NextValue().ToString();

                string valueInMBytesSec = mRegistry.RecordSample(
                    cpuCounter, counterValue);

                string humanReadableValue = IOStatsUtils.
                    ConvertToMBytesHumanReadable(valueInMBytesSec);

                entryResult.Add(
                    string.Format(mCounterFormat,
                        cpuCounter.CounterName,
                        valueInMBytesSec,
                        humanReadableValue));
            }

            entryResult.Add(string.Empty);

            return entryResult;
        }

        public void PerformTest()
        {
            if (!HasCountersInitialized())
                return;

            // Integer division sets the rounds: 5 seconds at 1 second intervals gives 5 rounds,
            // and 7 at 2 gives 3.
            int entriesCount = mParameters.SystemUsageDisplayTimeInSeconds /
                mParameters.SystemUsageDisplayTimeIntervalInSeconds;

            // We discard the first sample, because the deltatime needed to estimate
            // it is artificial.
            ConsumeFirstCounter();

            for (int i = 0; i < entriesCount; i++)
            {
                PrintAndRecordAllSamples();
                // The sleep follows every round, including the last, so averages print one
                // interval after the last samples.
                Thread.Sleep(mParameters.SystemUsageDisplayTimeIntervalInSeconds * 1000);
            }

            PrintAverages();
        }

        void ConsumeFirstCounter()
        {
            foreach (string diskInstance in mDiskInstances)
            {
                RecordCounterStats(diskInstance);
            }

            foreach (string netInstance in mNetworkInstances)
            {
                RecordCounterStats(netInstance);
            }

            // We must reset the recorder because the average should be the average of the simulation
            // that we are going to start. If we don't do this, the average will be soiled by this 'extra' 
            // measurement.
            mRegistry.Reset();
        }

        /// <summary>
        /// With no counters created, PerformTest prints nothing.
        /// </summary>
        bool HasCountersInitialized()
        {
            return (mCountersPerInstance != null &&
                    mCountersPerInstance.Count != 0);
        }

        void PrintAverages()
        {
            PrintAverageDiskValues();

            PrintAverageNetworkValues();
        }

        void PrintAverageDiskValues()
        {
            if (mDiskInstances == null || mDiskInstances.Count == 0)
                return;

            mNotifier.NotifyMessage("Average physical disk(s) stats:");

            foreach (string instance in mDiskInstances)
            {
                PrintAverageCounterStats(instance);
            }
        }

        void PrintAverageNetworkValues()
        {
            if (mNetworkInstances == null || mNetworkInstances.Count == 0)
                return;

            mNotifier.NotifyMessage("Average network interface(s) stats:");

            foreach (string instance in mNetworkInstances)
            {
                PrintAverageCounterStats(instance);
            }
        }

        /// <summary>
        /// Prints the recorder's average for each counter of the instance, in the same layout as
        /// the live samples.
        /// </summary>
        void PrintAverageCounterStats(string instanceName)
        {
            List<PerformanceCounter> cpuCounters =
                mCountersPerInstance[instanceName];

            if (cpuCounters == null || cpuCounters.Count == 0)
                return;

            mNotifier.NotifyMessage(string.Format("\tName: {0}", instanceName));

            foreach (PerformanceCounter cpuCounter in cpuCounters)
            {
                string averageValue = mRegistry.GetAverageValue(cpuCounter);

                string humanReadableValue = IOStatsUtils.
                    ConvertToMBytesHumanReadable(averageValue);

                mNotifier.NotifyMessage(
                    string.Format(mCounterFormat,
                        cpuCounter.CounterName,
                        averageValue,
                        humanReadableValue));
            }

            mNotifier.NotifyMessage(string.Empty);
        }

        const string PhysicalDiskCategoryName = "PhysicalDisk";
        const string NetworkInterfaceCategoryName = "Network Interface";

        const string DiskReadCounterName = "Disk Read Bytes/sec";
        const string DiskWriteCounterName = "Disk Write Bytes/sec";
        const string NetworkBytesSentCounterName = "Bytes Sent/sec";
        const string NetworkBytesReceivedCounterName = "Bytes Received/sec";

        IOStatsParameters mParameters;
        ICmdNotifier mNotifier;

        SystemStationRecorder mRegistry;

        List<string> mNetworkInstances = new List<string>();
        List<string> mDiskInstances = new List<string>();

        Dictionary<string, List<PerformanceCounter>> mCountersPerInstance =
            new Dictionary<string, List<PerformanceCounter>>();

        /// <summary>
        /// The counter name and the value are each padded to 20 columns, followed by the MB/sec
        /// text.
        /// </summary>
        string mCounterFormat = "\t\t{0, -20} = {1, -20:0,0.00} {2:0,0.00}";
    }
}
