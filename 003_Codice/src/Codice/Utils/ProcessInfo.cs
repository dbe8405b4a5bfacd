/*
 * Formats two plain-text reports with one "label: value" line per figure: one from the current
 * Process object and one from the garbage collector's counters. Memory and heap figures are raw
 * byte counts.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace Codice.Utils
{
    /// <summary>
    /// The state of the running process and of its garbage collector, as text for the support
    /// bundle.
    /// </summary>
    public static class ProcessInfo
    {
        public static string GetProcessInfo()
        {
            // Process caches the values it reads until Refresh, so the figures form one snapshot.
            // Disposing frees its handle to the process.
            using (Process process = Process.GetCurrentProcess())
            {
                StringBuilder result = new StringBuilder();
                result.AppendLine("Process: " + process.ProcessName + " (" + process.Id + ")");
                result.AppendLine("Start time: " + process.StartTime.ToString("u"));
                result.AppendLine("Total processor time: " + process.TotalProcessorTime);
                result.AppendLine("Threads: " + process.Threads.Count);
                result.AppendLine("Handles: " + process.HandleCount);
                result.AppendLine("Working set: " + process.WorkingSet64);
                result.AppendLine("Peak working set: " + process.PeakWorkingSet64);
                result.AppendLine("Private memory: " + process.PrivateMemorySize64);
                result.AppendLine("Virtual memory: " + process.VirtualMemorySize64);
                return result.ToString();
            }
        }

        public static string GetGCInfo()
        {
            // GetGCMemoryInfo describes the last collection, so heap and fragmentation figures may
            // lag behind live ones.
            GCMemoryInfo info = GC.GetGCMemoryInfo();

            StringBuilder result = new StringBuilder();
            // false skips forcing a collection, so this is an estimate of the bytes currently
            // allocated.
            result.AppendLine("Total memory: " + GC.GetTotalMemory(false));
            result.AppendLine("Heap size: " + info.HeapSizeBytes);
            result.AppendLine("Fragmented: " + info.FragmentedBytes);
            result.AppendLine("Committed: " + info.TotalCommittedBytes);
            result.AppendLine("Server GC: " + System.Runtime.GCSettings.IsServerGC);

            // MaxGeneration is included: with generations 0 to 2, this writes three lines.
            for (int i = 0; i <= GC.MaxGeneration; i++)
                result.AppendLine(string.Format("Gen{0} collections: {1}", i, GC.CollectionCount(i)));

            return result.ToString();
        }
    }
}
