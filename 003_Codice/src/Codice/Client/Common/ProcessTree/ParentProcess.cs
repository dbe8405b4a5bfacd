/*
 * Resolves the parent of a process into a tree node. GetForId picks the platform lookup for the
 * parent id, then needs a still-running process for that id before it builds the node. A missing
 * parent id and an exited or unresolvable process all give null.
 */
using System.Diagnostics;

using Codice.Utils;

namespace Codice.Client.Common.ProcessTree
{
    public static class ParentProcess
    {
        public static ProcessTreeNode Get()
        {
            return GetForId(Process.GetCurrentProcess().Id);
        }

        public static ProcessTreeNode GetForId(int pid)
        {
            int? parentPid;

            if (PlatformIdentifier.IsWindows())
                parentPid = WindowsProcess.GetParentPid(pid);
            else
            if (PlatformIdentifier.IsMac())
                parentPid = MacProcess.GetParentPid(pid);
            else
                parentPid = LinuxProcess.GetParentPid(pid);

            if (parentPid == null)
                return null;

            Process parentProcess = ProcessTree.GetProcessById(parentPid.Value);

            if (parentProcess == null)
                return null;

            return ProcessTreeNode.BuildFor(parentProcess);
        }
    }
}
