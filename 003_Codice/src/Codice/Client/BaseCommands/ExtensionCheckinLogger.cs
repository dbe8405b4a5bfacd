/*
 * Reports a finished checkin to an issue tracker extension. In TaskOnChangeset mode, the
 * constructor adds the task IDs written as '#ID' in the comment to the linked tasks.
 * WriteCheckinLog turns the OperationExtensionResult tree into a PlasticChangeset tree, resolving
 * each changeset spec and its repository on the server. It lists the changed items from the
 * TreeChangedNode tree and then calls LogCheckinResult. In TaskOnBranch mode, the linked tasks are
 * replaced by the task the extension returns for the changeset's branch. Failures from the
 * extension come back as a localized error message rather than an exception.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

using CmConnectionClient = Codice.Client.Common.CmConnection;

using Codice.Client.BaseCommands.CheckIn;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.Client.IssueTracker;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    internal class ExtensionCheckinLogger
    {
        /// <summary>
        /// Single-letter change kinds written into each PlasticItem: changed, added, moved and
        /// deleted. An item that was both moved and edited gets "M+C".
        /// </summary>
        const string DiffChangedKey = "C";
        const string DiffAddedKey = "A";
        const string DiffMovedKey = "M";
        const string DiffDeletedKey = "D";

        internal ExtensionCheckinLogger(
            IssueTrackerExtension manager,
            OperationExtensionResult result,
            string comment,
            List<PlasticTask> linkedTasks
        )
        {
            mManager = manager;
            mResult = result;
            mComment = comment;
            // When the caller passes a list, this is that same list, so task IDs found in the
            // comment are appended to the caller's list.
            mLinkedTasks = linkedTasks ?? new List<PlasticTask>();
            if (manager.GetWorkingMode() != ExtensionWorkingMode.TaskOnChangeset) return;
            AddTaskFromComment(mLinkedTasks, comment);
        }

        internal void WriteCheckinLog(out string errorMessage)
        {
            errorMessage = null;

            // Without a changeset spec, changeset info or repository info, nothing is logged and
            // the error message stays null. Exceptions thrown while building the changeset are not
            // caught here.
            PlasticChangeset cset = CreateSingleChangeset(mResult);
            if (cset == null)
                return;
            // Only the branch task lookup and the extension call are guarded; their exception
            // message is formatted into IssueTrackerCheckinFailed.
            try
            {
                mManager.Extension.LogCheckinResult(cset, GetLinkedTasks(cset));
            }
            catch (System.Exception ex)
            {
                errorMessage = string.Format(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.IssueTrackerCheckinFailed), ex.Message);
            }
        }

        void AddTaskFromComment(
            List<PlasticTask> tasks, string comment)
        {
            List<string> taskIds = GetTaskIdsFromComment(comment);
            foreach (string taskId in taskIds)
            {
                AddTaskIdToList(taskId, tasks);
            }
        }

        List<string> GetTaskIdsFromComment(string comment)
        {
            // Trimming first makes a comment of only spaces fail the detection check below.
            comment = comment != null ? comment.Trim() : null;
            List<string> taskIds = new List<string>();
            
            if (!IsTaskIdDetectedInComment(comment))
                return taskIds;

            // Matches '#' followed by an optional word-and-hyphen prefix and a word; e.g. "fix
            // #PRJ-12 and #34" yields "PRJ-12" and "34" once the leading '#' is stripped.
            var regex = new Regex(@"#(\w+-)?\w+", RegexOptions.ExplicitCapture);
            foreach (Match match in regex.Matches(comment))
                taskIds.Add(match.Value.Substring(TASK_LINK_CHAR.Length));
            
            return taskIds;
        }

        static bool IsTaskIdDetectedInComment(string comment)
        {
            // A quick pre-check: the comment must be longer than "#" and must contain it, so "#"
            // alone yields no IDs.
            return !string.IsNullOrEmpty(comment)
                   && comment.Length > TASK_LINK_CHAR.Length && comment.Contains(TASK_LINK_CHAR);
        }

        static void AddTaskIdToList(string taskId, List<PlasticTask> tasks)
        {
            if(string.IsNullOrEmpty(taskId))
                return;

            // IDs are compared with ordinal equality against the tasks already in the list,
            // including any the caller supplied, so "#12 #12" adds only one task.
            if (IsTaskIdAlreadyInList(taskId, tasks)) return;

            PlasticTask task = new PlasticTask();
            task.Id = taskId;
            tasks.Add(task);
        }

        static bool IsTaskIdAlreadyInList(string taskId, List<PlasticTask> tasks)
        {
            foreach (PlasticTask task in tasks)
            {
                if (task.Id == taskId)
                   return true;
            }

            return false;
        }
        
        List<PlasticTask> GetLinkedTasks(PlasticChangeset cset)
        {
            // TaskOnBranch ignores tasks from the comment or the caller; every other mode uses
            // mLinkedTasks.
            return mManager.GetWorkingMode() == ExtensionWorkingMode.TaskOnBranch
                ? GetLinkedTaskForBranch(cset)
                : mLinkedTasks;
        }

        List<PlasticTask> GetLinkedTaskForBranch(PlasticChangeset cset)
        {
            List<PlasticTask> lst = new List<PlasticTask>();
            // If the extension knows no task for the branch, the result is an empty list, not
            // null.
            PlasticTask task = mManager.Extension.GetTaskForBranch(cset.Branch);
            if (task == null)
                return lst;
            lst.Add(task);
            return lst;
        }

        PlasticChangeset CreateSingleChangeset(OperationExtensionResult extensionResult)
        {
            // Builds one changeset per OperationExtensionResult and recurses into its children,
            // which all receive the same comment.
            ChangesetSpec csetSpec = GetChangesetSpec(extensionResult.ChangesetInfo);
            if (csetSpec == null)
                return null;

            ChangesetInfo csetInfo = GetRecentlyCreatedChangesetInfo(csetSpec);
            RepositoryInfo repInfo = GetRepositoryInfo(csetSpec);
            if (csetInfo == null || repInfo == null)
                return null;

            PlasticChangeset cset = new PlasticChangeset();
            cset.Guid = csetInfo.GUID;
            cset.Id = csetInfo.ChangesetId;
            cset.Date = csetInfo.LocalTimeStamp;
            // The owner stored in the changeset info is turned into a user name through UserInfo,
            // using the repository's server.
            cset.Owner = UserInfo.Get().GetNameFromSeidOnServer(repInfo.Server, csetInfo.Owner);
            cset.Comment = mComment;
            cset.PrevCsetId = csetInfo.ParentId;
            cset.Repository = repInfo.Name;
            cset.RepositoryServer = repInfo.Server;
            cset.Branch = GetBranchName(repInfo, csetInfo.BranchId);

            var lstItems = new List<PlasticItem>();
            BuildCheckinLogItems(extensionResult.ChangedTree, lstItems);
            cset.Items = lstItems.ToArray();

            foreach (OperationExtensionResult child in extensionResult.Children)
                cset.Children.Add(CreateSingleChangeset(child));

            return cset;
        }

        static ChangesetSpec GetChangesetSpec(string spec)
        {
            // The mount part is removed from the spec text before parsing. The result is cast to
            // ChangesetSpec, so a spec of another kind throws InvalidCastException.
            spec = ChangesetMountSpec.RemoveMountSpec(spec);

            SpecGenerator generator = new SpecGenerator();
            return (ChangesetSpec)generator.GetRepObjectSpec(spec, null);
        }

        static RepositoryInfo GetRepositoryInfo(ChangesetSpec csetSpec)
        {
            SpecResolver specResolver = new SpecResolver();
            return (RepositoryInfo)specResolver.GetObjectInfoFromSpec(csetSpec.repSpec);
        }

        static ChangesetInfo GetRecentlyCreatedChangesetInfo(ChangesetSpec spec)
        {
            SpecResolver specResolver = new SpecResolver();
            return (ChangesetInfo)specResolver.GetObjectInfoFromSpec(spec);
        }

        static void BuildCheckinLogItems(
            TreeChangedNode rootNode,
            List<PlasticItem> items
        )
        {
            if (rootNode == null)
                return;

            // An iterative depth-first walk with an explicit stack. Children are pushed in order
            // and popped in reverse, so a root with children A then B produces items for root, B,
            // A. Null children are skipped.
            Stack<TreeChangedNode> stack = new Stack<TreeChangedNode>();
            stack.Push(rootNode);

            while (stack.Count != 0)
            {
                TreeChangedNode rNode = stack.Pop();
                BuildNode(rNode, items);

                if (!rNode.HasChildren)
                    continue;

                foreach (TreeChangedNode childNode in rNode.Children)
                {
                    if ((childNode != null))
                        stack.Push(childNode);
                }
            }
        }

        static void BuildNode(
            TreeChangedNode node,
            List<PlasticItem> items)
        {
            // Xlinks are checked before the directory test, so an xlinked directory is still
            // listed as changed, along with its xlink spec.
            if (node.Xlinked)
            {
                items.Add(new PlasticItem(
                    node.GetCmPath(), DiffChangedKey, node.ClientXLink.GetSpecForExtensions()));
                return;
            }

            // No other directory ever appears in the item list.
            if (node.IsDirectory())
                return;

            // The move source is skipped because the move is written once, from the destination
            // node, which finds the source path through GetMoveReference.
            if(node.MovedSrc)
            {
                return;
            }

            if (node.Normal)
            {
                // Unchanged files that are not checked out are left out.
                if (!node.CheckedOut)
                    return;

                items.Add(new PlasticItem(node.GetCmPath(), DiffChangedKey));
                return;
            }

            if (node.Added)
            {
                items.Add(new PlasticItem(node.GetCmPath(), DiffAddedKey));
                return;
            }

            if (node.Deleted)
            {
                items.Add(new PlasticItem(node.GetCmPath(), DiffDeletedKey));
                return;
            }

            if(node.ReplaceCopied || node.SimpleCopied)
            {
                items.Add(new PlasticItem(node.GetCmPath(), DiffChangedKey));
                return;
            }

            // A moved file is written as "src -> dst". If it is also checked out, the kind is
            // "M+C", e.g. "a.txt -> b.txt" with "M+C".
            if (node.MovedDst)
            {
                TreeChangedNode srcNode = (TreeChangedNode)node.GetMoveReference();

                string srcPath = srcNode.GetCmPath();

                if (node.CheckedOut)
                {
                    items.Add(new PlasticItem(
                        string.Format("{0} -> {1}",
                            srcPath, node.GetCmPath()),
                        string.Format("{0}+{1}",
                            DiffMovedKey, DiffChangedKey)));
                }
                else
                    items.Add(new PlasticItem(
                        string.Format("{0} -> {1}",
                            srcPath, node.GetCmPath()), DiffMovedKey));
            }
        }

        static string GetBranchName(RepositoryInfo repInfo, long branchId)
        {
            BranchInfo branchInfo = CmConnectionClient.Get().GetBranchHandler(repInfo.Server)
                .GetBranchInfo(repInfo.Id, branchId);

            // An unknown branch gives an empty branch name rather than null.
            if (branchInfo == null)
                return string.Empty;

            return branchInfo.Name;
        }

        IssueTrackerExtension mManager;
        string mComment;
        List<PlasticTask> mLinkedTasks;
        OperationExtensionResult mResult;

        const string TASK_LINK_CHAR = "#";
    }
}
