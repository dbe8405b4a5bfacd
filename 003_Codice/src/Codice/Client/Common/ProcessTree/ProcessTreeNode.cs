/*
 * Plain data holder for one process (id, name and command line), built by the platform-specific
 * builder that BuildFor picks. Any exception while building is logged and gives null, which
 * ProcessTree uses to skip that process.
 */
using System;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.Common.ProcessTree
{
    public class ProcessTreeNode
    {
        public int Id;
        public string ProcessName;
        public string Command;

        public static ProcessTreeNode BuildFor(
            System.Diagnostics.Process process)
        {
            try
            {
                if (PlatformIdentifier.IsWindows())
                    return WindowsProcess.BuildProcessTreeNode(process);

                if (PlatformIdentifier.IsMac())
                    return MacProcess.BuildProcessTreeNode(process);

                return LinuxProcess.BuildProcessTreeNode(process);
            }
            catch (Exception ex)
            {
                mLog.InfoFormat(
                    "Process with id {0} cannot be resolved: {1}. Skipping.", process.Id, ex.Message);

                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }

            return null;
        }

        private static readonly ILog mLog = LogManager.GetLogger("ProcessTreeNode");
    }
}
