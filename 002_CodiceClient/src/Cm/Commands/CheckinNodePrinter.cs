/*
 * Prints the outcome of a checkin by walking its changed tree depth-first, parent before children,
 * and sending one localized message per reported node. Each message carries a short code (CO, AD,
 * DE, RP, CP, MV or MV+CO) and the client path or paths as machine-readable fields. PrintChange
 * tests node flags in a fixed order and the first match wins. Move sources, and unchanged nodes
 * that are not checked out, produce no message.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.Cm.Commands
{
    class CheckinNodePrinter
    {
        internal CheckinNodePrinter(ICmdNotifier notifier)
        {
            mNotifier=notifier;
        }

        /// <summary>
        /// A null node prints nothing. Each node is printed before its children are visited
        /// recursively, so output follows tree order.
        /// </summary>
        internal void PrintResults(TreeChangedNode node, WorkspaceInfo wkInfo)
        {
            if (node == null)
                return;

            PrintNodeResult(node,wkInfo);

            if (!node.HasChildren)
                return;

            foreach(TreeChangedNode child in node.Children)
                PrintResults(child,wkInfo);
        }

        void PrintNodeResult(TreeChangedNode node, WorkspaceInfo wkInfo)
        {
            ClientCheckinItemData ciData = node.CheckinData as ClientCheckinItemData;
            PrintChange(node,ciData,wkInfo);
        }

        void PrintChange(TreeChangedNode node, ClientCheckinItemData ciData, WorkspaceInfo wkInfo)
        {
            // Move sources print nothing here because the move is reported on its destination
            // node, which prints the source path as well.
            if (node.MovedSrc)
                return;

            // A node in normal state is reported only when it is checked out; otherwise it has
            // nothing to show.
            if (node.Normal)
            {
                if (!node.CheckedOut)
                    return;

                mNotifier.NotifyRawMessage(
                    string.Format(
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CI_RESULT_CO_INFO),
                        node.GetClientPath(wkInfo.ClientPath)),
                    "CO",
                    node.GetClientPath(wkInfo.ClientPath));

                return;
            }

            if (node.Added)
            {
                mNotifier.NotifyRawMessage(
                    string.Format(
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CI_RESULT_AD_INFO),
                        node.GetClientPath(wkInfo.ClientPath)),
                    "AD",
                    node.GetClientPath(wkInfo.ClientPath));

                return;
            }

            if (node.Deleted)
            {
                string clientPath = node.GetClientPath(wkInfo.ClientPath);
                mNotifier.NotifyRawMessage(
                    string.Format(
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CI_RESULT_DE_INFO),
                        clientPath),
                    "DE",
                    clientPath);

                return;
            }

            // Replace copies are tested before simple copies, so a node flagged as both reports
            // RP.
            if (node.ReplaceCopied)
            {
                mNotifier.NotifyRawMessage(
                    string.Format(
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CI_RESULT_RP_INFO),
                        node.GetClientPath(wkInfo.ClientPath)),
                    "RP",
                    node.GetClientPath(wkInfo.ClientPath));
                return;
            }

            if (node.SimpleCopied)
            {
                mNotifier.NotifyRawMessage(
                    string.Format(
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CI_RESULT_CP_INFO),
                        node.GetClientPath(wkInfo.ClientPath)),
                    "CP",
                    node.GetClientPath(wkInfo.ClientPath));
                return;
            }

            // The source path of a move comes from the node returned by GetMoveReference. If the
            // destination is also checked out, the combined MV+CO message replaces the plain MV
            // one.
            if (node.MovedDst)
            {
                TreeChangedNode srcNode = (TreeChangedNode) node.GetMoveReference();
                string srcClientPath = srcNode.GetClientPath(wkInfo.ClientPath);
                if (node.CheckedOut)
                {
                    mNotifier.NotifyRawMessage(
                        string.Format(
                            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CI_RESULT_MV_CO_INFO),
                            srcClientPath,
                            node.GetClientPath(wkInfo.ClientPath)),
                        "MV+CO",
                        srcClientPath,
                        node.GetClientPath(wkInfo.ClientPath));
                    return;
                }

                mNotifier.NotifyRawMessage(
                    string.Format(
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CI_RESULT_MV_INFO),
                        srcClientPath,
                        node.GetClientPath(wkInfo.ClientPath)),
                    "MV", srcClientPath, node.GetClientPath(wkInfo.ClientPath));
            }
        }

        ICmdNotifier mNotifier;
    }
}
