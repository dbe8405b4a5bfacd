/*
 * Sends the parent-id lookup to the Windows, macOS or Linux reader, with Linux as the fallback for
 * any other platform; null means the parent is unknown.
 */
using Codice.Utils;

namespace Codice.Client.Common.ProcessTree
{
    internal static class ParentProcessPid
    {
        public static int? Get(int pid)
        {
            if (PlatformIdentifier.IsWindows())
                return WindowsProcess.GetParentPid(pid);

            if (PlatformIdentifier.IsMac())
                return MacProcess.GetParentPid(pid);

            return LinuxProcess.GetParentPid(pid);
        }
    }
}
