/*
 * Reports a workspace tree node status for a path. Paths outside any workspace are Private, and
 * all other paths get their status from the workspace tree handler. The Ignored flag is OR-ed on
 * top when the ignore filter matches, so an ignored controlled item keeps its controlled bits.
 */
using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class WkTreeNodeStatusCmdImpl : CmdImpl
    {
        public WkTreeNodeStatusCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
            // The command helper, tree handler and ignore filter are obtained once here and reused
            // by every GetStatus call.
            mCmd = new BaseCommandsImpl();
            mTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
            mIgnoredFilter = new IgnoredFilesFilter(GlobalConfig.Instance, true);
        }

        public WktreeNodeStatus GetStatus(string wkPath)
        {
            WktreeNodeStatus status = GetControlledStatus(wkPath);

            if (mIgnoredFilter.IsIgnored(wkPath))
                status |= WktreeNodeStatus.Ignored;

            return status;
        }

        WktreeNodeStatus GetControlledStatus(string wkPath)
        {
            WorkspaceInfo wkInfo = mCmd.GetWorkspaceFromPath(wkPath, false);

            if (wkInfo == null)
                return WktreeNodeStatus.Private;

            return mTreeHandler.GetWorkspaceTreeNodeStatus(wkInfo, wkPath);
        }

        IBaseCommands mCmd;
        IWorkspaceTreeHandler mTreeHandler;
        IgnoredFilesFilter mIgnoredFilter;
    }
}
