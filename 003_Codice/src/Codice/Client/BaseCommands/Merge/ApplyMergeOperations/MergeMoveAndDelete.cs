/*
 * Wraps the move and delete commands with the options a merge needs, so the applier can perform
 * on-disk moves and controlled deletes through a single object.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.BaseCommands.Merge.ApplyMergeOperations
{
    internal class MergeMoveAndDelete
    {
        internal void Move(WorkspaceInfo wkInfo, string src, string dst)
        {
            // The move runs silently, moves the file on disk and skips the cloaked check.
            MoveCmdImpl cmd = new MoveCmdImpl(null);

            cmd.Move(
                wkInfo, src, dst,
                MoveModifiers.Silent |
                MoveModifiers.MoveOnDisk |
                MoveModifiers.SkipCloakedCheck);
        }

        internal List<WorkspaceTreeNode> Delete(
            WorkspaceInfo wkInfo,
            List<string> paths,
            bool bPreserveChanges)
        {
            // The nodes returned are those of the deleted items. Callers read revision ids from
            // them.
            return RmControlledCmdImpl.DeleteControlledFromMerge(
                wkInfo, paths, bPreserveChanges);
        }
    }
}
