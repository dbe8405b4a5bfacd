/*
 * Implements the move command for workspace items. Execute validates options and collects every
 * positional argument. With exactly two paths it calls the single-item Move; with more, it calls
 * the multi-item Move, which treats the last path as the destination. Both Move overloads build
 * MoveModifiers flags, resolve the workspace from each source path and hand the work to
 * MoveCmdImpl, reporting failures through the error format. Only the single-item overload prints a
 * success line and, when the destination is a symbolic link, refreshes that link's workspace-tree
 * entry afterwards.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.Cm.Commands
{
    internal class MoveCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CM.Common.CmHelpLocalization.GetString("CMD_DESCRIPTION_MOVE");
        }

        protected override string DoGetUsage()
        {
            return CM.Common.CmHelpLocalization.GetString("CMD_USAGE_MOVE");
        }

        protected override string DoGetHelp()
        {
            return CM.Common.CmHelpLocalization.GetString("CMD_HELP_MOVE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            // Only these options pass validation; any other option makes the command fail with the
            // checker's message before a single path is read.
            string[] acceptedArguments = new string[] { "--format", "--errorformat", "--nomoveondisk" };

            string message;
            if (!CheckCommandOptions.Check(cla, acceptedArguments, out message))
            {
                cmdNotifier.NotifyError(message);
                return 1;
            }

            // Items are moved on disk by default; passing --nomoveondisk leaves the MoveOnDisk
            // modifier out in both Move overloads.
            bool bMoveOnDisk = cla["--nomoveondisk"] == null;

            List<string> src = new List<string>();
            string path;
            // Drains every remaining positional argument; which one becomes the destination is
            // decided later by the count.
            while ((path = cla.ReadArgument()) != null)
            {
                src.Add(path);
            }

            // Fewer than two arguments read means there is no source/destination pair, so usage is
            // printed and the command fails.
            if (cla.ArgumentReadCount() < 2)
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // A user-supplied --format is checked against these three names; the resulting string
            // is filled with source, destination and 0 in the single-item Move.
            string format = FormatString.GetInfoFormatString(
                cla["--format"], BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DefaultMoveOutputFormat),
                new object[] { "message1", "message2", "code" });

            // The default error format "{2}" shows only the exception message; {0} and {1} receive
            // the source and destination.
            string errorFormat = FormatString.GetInfoFormatString(
                cla["--errorformat"], "{2}",
                new object[] { "source", "destination", "message" });

            if (src.Count == 2)
            {
                return Move(cmdNotifier, src[0], src[1], format, errorFormat, bMoveOnDisk);
            }

            if (src.Count > 2)
            {
                // With three or more paths, e.g. a b c dir, the last entry (dir) becomes the
                // destination and is removed, so src holds only a, b and c.
                string destination = src[src.Count - 1];
                src.RemoveAt(src.Count - 1);
                return Move(cmdNotifier, src, destination, format, errorFormat, bMoveOnDisk);
            }

            // Reached only when fewer than two paths were collected even though the argument count
            // check passed.
            cmdNotifier.NotifyError(GetUsage(cla));
            return 1;
        }

        static int Move(
            ICmdNotifier notifier,
            string src,
            string dst,
            string outputFormat,
            string errorFormat,
            bool bMoveOnDisk)
        {
            // The single-item move adds ProcessMovements on top of the local-change check and
            // rename evaluation that the multi-item overload also uses.
            MoveModifiers mover = MoveModifiers.ProcessMovements |
                MoveModifiers.CheckLocalChanges | MoveModifiers.EvaluateRename;

            if (bMoveOnDisk)
                mover = mover | MoveModifiers.MoveOnDisk;

            try
            {
                // The workspace is resolved from the source path, not from the destination.
                var wkInfo = BaseConsoleCmd.GetWorkspaceFromPath(src, true);

                MoveCmdImpl move = new MoveCmdImpl(notifier);
                move.Move(wkInfo, src, dst, mover);

                // The success line is written only after MoveCmdImpl.Move returns; an exception
                // skips it and reports through the error format instead.
                notifier.NotifyMessage(string.Format(outputFormat, src, dst, 0));

                // if dst is a symlink, update its wk revision in the wktree
                if (Platform.IsSymlink(dst))
                    UpdateSymlinkWkRevision(dst);
            }
            catch (Exception ex)
            {
                // The exception message goes through Localization.GetCorrectExceptionMessage
                // before becoming argument {2} of the error format.
                notifier.NotifyError(string.Format(errorFormat,
                    src, dst, CM.Common.Localization.GetCorrectExceptionMessage(ex.Message)));

                return 1;
            }

            return 0;
        }

        static int Move(
            ICmdNotifier notifier,
            List<string> src,
            string dst,
            string outputFormat,
            string errorFormat,
            bool bMoveOnDisk)
        {
            // No ProcessMovements flag here, and no per-item success message is printed below.
            MoveModifiers mover = MoveModifiers.CheckLocalChanges |
                MoveModifiers.EvaluateRename;

            if (bMoveOnDisk)
                mover = mover | MoveModifiers.MoveOnDisk;

            // One MoveCmdImpl instance serves all sources in turn.
            MoveCmdImpl move = new MoveCmdImpl(notifier);

            // Sources are moved in order and the loop returns 1 at the first failure; moves
            // already done are not undone here.
            for (int i = 0; i < src.Count; i++)
            {
                try
                {
                    // The workspace is looked up separately for each source path.
                    var wkInfo = BaseConsoleCmd.GetWorkspaceFromPath(src[i], true);
                    move.Move(wkInfo, src[i], dst, mover);
                }
                catch (Exception ex)
                {
                    notifier.NotifyError(string.Format(errorFormat, src[i],
                                                       dst, CM.Common.Localization.GetCorrectExceptionMessage(ex.Message)));
                    return 1;
                }
            }
            return 0;
        }

        static void UpdateSymlinkWkRevision(string path)
        {
            // From here on, the path returned by Platform.GetSymLinkPath is used both for the
            // workspace lookup and for the tree node.
            path = Platform.GetSymLinkPath(path);

            WorkspaceInfo wkInfo = Codice.Client.Common.CmConnection.Get().GetWorkspaceHandler().
                GetWorkspaceFromPath(path);

            // If the resolved path is the workspace root itself, the method returns without
            // touching the tree.
            if (PathHelper.IsSamePath(path, wkInfo.ClientPath))
                return;

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            WorkspaceTreeNode symlinkNode = wkTreeHandler.GetWorkspaceTree(
                wkInfo, path, false);

            // Only the timestamp is refreshed from disk as the UTC last-write time; size and hash
            // are copied from the existing node.
            FileLocalInfo fileInfo = new FileLocalInfo(
                BaseServices.GetLastWriteTimeUtc(path),
                symlinkNode.LocalInfo.Size,
                symlinkNode.LocalInfo.Hash);

            WorkspaceTreeNode.Raw.SetLocalInfo(symlinkNode, fileInfo);
            // The node's name is set to the full resolved path before UpdateNode writes the node
            // back to the workspace tree.
            WorkspaceTreeNode.Raw.SetName(symlinkNode, path);

            wkTreeHandler.UpdateNode(wkInfo, symlinkNode);
        }
    }
}
