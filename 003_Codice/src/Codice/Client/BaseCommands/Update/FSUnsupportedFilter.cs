/*
 * Removes tree children whose names would collide on a case-insensitive file system, and rejects
 * directory paths that end in a dot on Windows. RemoveFSUnsupportedChildren walks a node's
 * children and records each name in a dictionary built with the platform path comparer. The first
 * child seen with a given name is kept, and any later child that matches it is removed from the
 * tree. When the client configuration asks for it, each removed duplicate is also reported through
 * the message manager and the update report.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;
using Codice.Client.Common;
using Codice.Utils;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.BaseCommands.Update
{
    internal static class FSUnsupportedFilter
    {
        internal static void RemoveFSUnsupportedChildren(
            TreeNode node, string path, UpdateCommonData updData)
        {
            if (!PathHelper.IsCaseInsensitiveFs())
                return;

            if (!node.HasChildren)
                return;

            Dictionary<string, object> namesInUse = new Dictionary<string, object>(
                PathHelper.GetPathComparer());

            bool bWantsError = ClientConfig.Get().GetClientConfigData().GetSameFileDifferentCaseError();

            // Walking from the last index down lets RemoveChildAt(i) run without shifting the
            // children still to be visited. It also means the highest-index child wins a
            // collision: with "a.txt" at 0 and "A.TXT" at 1, "A.TXT" is kept and "a.txt" is
            // dropped.
            for (int i = node.ChildrenCount - 1; i >= 0; i--)
            {
                if (CheckSupportedByFS(namesInUse, node.GetChild(i), path, updData, bWantsError))
                    continue;

                node.RemoveChildAt(i);
            }

            namesInUse = null;
        }

        internal static void CheckTrailingDots(string dirPath)
        {
            if (!PlatformIdentifier.IsWindows())
                return;

            if (dirPath[dirPath.Length - 1] != '.')
                return;

            throw new CmClientException("ERROR_UPDATE_TRAILING_DOTS");
        }

        static bool CheckSupportedByFS(
            Dictionary<string, object> namesInUse,
            TreeNode child,
            string directoryPath,
            UpdateCommonData updData,
            bool bWantsError)
        {
            if (!namesInUse.ContainsKey(child.Name))
            {
                namesInUse[child.Name] = 0;
                return true;
            }

            if (!bWantsError)
                return false;

            string childPath = Path.Combine(directoryPath, child.Name);

            CmClientException exception = new CmClientException(
                "INSENSITIVE_DUPLICATED_ITEM",
                childPath,
                Path.Combine(childPath, child.Name));

            updData.MessageManager.NotifyRawException(exception, childPath);
            updData.Report.AddErrorLine(
                BuildUpdateReport.ExceptionError(
                    exception, childPath, child.RevInfo.Type != EnumRevisionType.enDirectory));

            return false;
        }
    }
}
