/*
 * Entry point for reporting a checkin to an issue tracker extension. A CheckinResult tree is first
 * converted into an OperationExtensionResult tree that holds each result's changed tree and last
 * created changeset. ExtensionCheckinLogger then builds and sends the changeset data. When the
 * tracker has no extension, nothing happens and errorMessage stays null.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Tree;
using Codice.Client.IssueTracker;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class OperationExtensionManager
    {
        public static void Checkin(
            IssueTrackerExtension issueTracker,
            CheckinResult checkinResult,
            string comment,
            List<PlasticTask> linkedTasks,
            out string errorMessage)
        {
            Checkin(issueTracker, GenerateExtensionResult(checkinResult), comment, linkedTasks, out errorMessage);
        }

        public static void Checkin(
            IssueTrackerExtension issueTracker,
            OperationExtensionResult operationExtensionResult,
            string comment,
            List<PlasticTask> linkedTasks,
            out string errorMessage)
        {
            errorMessage = null;
            if (issueTracker.Extension == null) return;
            ExtensionCheckinLogger logger = new ExtensionCheckinLogger(
                issueTracker, operationExtensionResult, comment, linkedTasks);
            logger.WriteCheckinLog(out errorMessage);
        }

        static OperationExtensionResult GenerateExtensionResult(CheckinResult checkinResult)
        {
            // Only the last created changeset of each result is reported. CreatedChangesets must
            // hold at least one entry; otherwise the index is -1.
            int lastIndex = checkinResult.CreatedChangesets.Count - 1;
            string changesetInfo = checkinResult.CreatedChangesets[lastIndex];
            OperationExtensionResult result = new OperationExtensionResult(checkinResult.ChangedTree, changesetInfo);

            // A null Children list leaves the result without children; each child is converted
            // recursively in the same way.
            if (checkinResult.Children == null)
                return result;

            foreach (CheckinResult childResult in checkinResult.Children)
                result.Children.Add(GenerateExtensionResult(childResult));

            return result;
        }
    }

    /// <summary>
    /// A node of the tree passed to ExtensionCheckinLogger. ChangesetInfo holds a changeset spec
    /// string, which may include a mount part, and Children starts as an empty list.
    /// </summary>
    public class OperationExtensionResult
    {
        public TreeChangedNode ChangedTree;
        public string ChangesetInfo;
        public List<OperationExtensionResult> Children;

        public OperationExtensionResult(TreeChangedNode changedTree, string changesetInfo)
        {
            ChangedTree = changedTree;
            ChangesetInfo = changesetInfo;
            Children = new List<OperationExtensionResult>();
        }
    }
}
