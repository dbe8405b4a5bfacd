/*
 * Builds the chain of processes from the topmost reachable ancestor down to the current process.
 * GetPidTree walks parent ids upward, and then each id is turned into a live process and a node.
 * Ids whose process has exited, cannot be opened or cannot be described are dropped, so the list
 * may skip levels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Codice.LogWrapper;

namespace Codice.Client.Common.ProcessTree
{
    public static class ProcessTree
    {
        public static List<ProcessTreeNode> Get()
        {
            return GetForId(Process.GetCurrentProcess().Id);
        }

        private static List<ProcessTreeNode> GetForId(int processId)
        {
            List<ProcessTreeNode> result = new List<ProcessTreeNode>();

            List<int> pidTree = GetPidTree(processId);
            foreach(int pid in pidTree)
            {
                Process process = GetProcessById(pid);

                if (process == null)
                    continue;

                ProcessTreeNode node = ProcessTreeNode.BuildFor(process);

                if (node == null)
                    continue;

                result.Add(node);
            }

            return result;
        }

        private static List<int> GetPidTree(int pid)
        {
            int? parentPid = pid;

            List<int> result = new List<int>();

            // Walks up until a platform lookup yields null or an already visited id comes back
            // (the top of the chain may report itself as its own parent).
            while (parentPid != null && !result.Contains(parentPid.Value))
            {
                result.Add(parentPid.Value);
                parentPid = ParentProcessPid.Get(parentPid.Value);
            }

            // Ids are gathered child first, so reversing puts the root first: 300, whose parent is
            // 200, whose parent lookup gives null, collects [300, 200] and returns [200, 300].
            result.Reverse();
            return result;
        }

        internal static Process GetProcessById(int processId)
        {
            try
            {
                // Process.GetProcessById throws when no process has the id; that exception and any
                // failure while reading HasExited are caught, logged at info level and turned into
                // null.
                Process process = Process.GetProcessById(processId);

                if (process == null || process.HasExited)
                    return null;

                return process;
            }
            catch (Exception ex)
            {
                mLog.InfoFormat(
                    "Process with id {0} cannot be resolved: {1}. Skipping.", processId, ex.Message);

                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }

            return null;
        }

        private static readonly ILog mLog = LogManager.GetLogger("ProcessTree");
    }
}
