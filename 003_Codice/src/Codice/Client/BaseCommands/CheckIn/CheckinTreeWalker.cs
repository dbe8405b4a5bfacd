/*
 * Reads a changed tree that already carries check-in data and derives lists from it. These are
 * status-tagged paths for triggers, file paths, a count of affected nodes, and the file nodes
 * whose content must be uploaded along with their total size. Every walk is recursive and
 * depth-first, so output is in pre-order, with a node before its children. Null nodes are
 * tolerated at each entry point, and path text always comes from the supplied resolver.
 */
using System.Collections.Generic;

using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.CheckIn
{
    public static class CheckinTreeWalker
    {
        /// <summary>
        /// Passes false for bOnlyFiles, so directories are listed too.
        /// </summary>
        internal static List<string> GetPathsWithStatusForTrigger(
            TreeChangedNode changedTree,
            ICheckinChangedPathResolver pathResolver)
        {
            List<string> result = new List<string>();
            FillPathsWithStatus(changedTree, pathResolver, false, result);
            return result;
        }

        internal static List<string> GetFilePaths(
            TreeChangedNode changedTree,
            ICheckinChangedPathResolver pathResolver)
        {
            List<string> result = new List<string>();
            FillPaths(changedTree, pathResolver, true, result);
            return result;
        }

        /// <summary>
        /// Counts every descendant but not the node itself. A root with two children, one of which
        /// has three children, gives 2 + 3 = 5.
        /// </summary>
        internal static long GetAffectedItemsNumber(TreeChangedNode node)
        {
            long result = 0;

            if (node == null || !node.HasChildren)
                return result;

            result = node.ChildrenCount;

            foreach (TreeChangedNode child in node.Children)
            {
                result += GetAffectedItemsNumber(child);
            }

            return result;
        }

        internal static List<TreeChangedNode> GetCiItemsToUpload(
            TreeChangedNode changedTree,
            ICheckinChangedPathResolver chgPathResolver,
            out long totalSize)
        {
            List<TreeChangedNode> fileToUpload = new List<TreeChangedNode>();
            totalSize = 0;

            GetCiItems(changedTree, chgPathResolver, fileToUpload, ref totalSize);

            return fileToUpload;
        }

        static void FillPaths(
            TreeChangedNode node,
            ICheckinChangedPathResolver chgPathResolver,
            bool bOnlyFiles,
            List<string> result)
        {
            if (node == null)
                return;

            // Nodes without client check-in data, or marked as links, are left out. With
            // bOnlyFiles set, only nodes flagged as files are added. Children are visited either
            // way.
            ClientCheckinItemData ciData = node.CheckinData as ClientCheckinItemData;

            if (ciData != null && !ciData.bLink &&
                (!bOnlyFiles || ciData.bFile))
            {
                result.Add(chgPathResolver.GetClientPath(node));
            }

            if (!node.HasChildren)
                return;

            foreach (TreeChangedNode child in node.Children)
            {
                FillPaths(child, chgPathResolver, bOnlyFiles, result);
            }
        }

        public static void FillPathsWithStatus(
            TreeChangedNode node,
            ICheckinChangedPathResolver chgPathResolver,
            bool bOnlyFiles,
            List<string> result)
        {
            FillPathsWithStatus(node, chgPathResolver, bOnlyFiles, false, result);
        }

        static void FillPathsWithStatus(
            TreeChangedNode node,
            ICheckinChangedPathResolver chgPathResolver,
            bool bOnlyFiles,
            bool bIsXlink,
            List<string> result)
        {
            if (node == null)
                return;

            // Directories are skipped only when bOnlyFiles is set; every other node is added.
            if (!node.IsDirectory() || !bOnlyFiles)
                AddNodeToResult(
                    node, chgPathResolver, bIsXlink, result);

            // An xlinked node is listed but its contents are not walked. The public overload
            // starts the root with false, and each child passes its own Xlinked flag.
            if (!node.HasChildren || bIsXlink)
                return;

            foreach (TreeChangedNode child in node.Children)
                FillPathsWithStatus(
                    child, chgPathResolver, bOnlyFiles, child.Xlinked, result);
        }

        static void AddNodeToResult(
            TreeChangedNode node,
            ICheckinChangedPathResolver chgPathResolver,
            bool bIsXlink,
            List<string> result)
        {
            string clientPath = chgPathResolver.GetClientPath(node);

            string statusRead = NodeStatusMachineReadable.GetReadableStatus(node);

            // A moved node that is also checked out or replaced yields two entries: a "CH" entry
            // first, then one with its own status.
            if (node.Moved &&
                (node.CheckedOut || node.Replaced))
            {
                string statusPathMoved = PathWithStatusUtils.PathWithStatus(
                    "CH", clientPath, node.IsDirectory(), node.Xlinked);

                result.Add(statusPathMoved);
            }

            string statusPath = PathWithStatusUtils.PathWithStatus(
                statusRead, clientPath, node.IsDirectory(), bIsXlink);

            result.Add(statusPath);
        }

        static void GetCiItems(
            TreeChangedNode node,
            ICheckinChangedPathResolver chgPathResolver,
            List<TreeChangedNode> fileToUpload,
            ref long totalSize)
        {
            if (node == null)
                return;

            ClientCheckinItemData ciData = node.CheckinData as ClientCheckinItemData;

            // A node flagged as a file ends the descent here. Nodes without client data, or not
            // flagged as files, fall through to their children.
            if (ciData != null && ciData.bFile)
            {
                // Shelve revisions are queued for upload unconditionally, before the checked-out
                // and hash tests.
                if (IsShelveRevision(node))
                {
                    LogDebugMessage("Data will be uploaded {0}", chgPathResolver, node);

                    totalSize = totalSize + ciData.Size;
                    fileToUpload.Add(node);
                    return;
                }

                // A file that is not checked out is never uploaded.
                if (!node.CheckedOut)
                {
                    LogDebugMessage("Node won't be uploaded: {0}", chgPathResolver, node);
                    return;
                }

                if (IsCoFileDataNeeded(ciData, node))
                {
                    LogDebugMessage("Data will be uploaded {0}", chgPathResolver, node);

                    totalSize = totalSize + ciData.Size;
                    fileToUpload.Add(node);
                }
                else
                    LogDebugMessage("Hash didn't change, won't upload {0}", chgPathResolver, node);

                return;
            }

            if (!node.HasChildren)
                return;

            foreach (TreeChangedNode child in node.Children)
                GetCiItems(child, chgPathResolver, fileToUpload, ref totalSize);
        }

        /// <summary>
        /// A negative branch id marks a shelve revision. PromoteCopiedToCheckoutShelveRevisions
        /// sets -1 to produce one.
        /// </summary>
        static bool IsShelveRevision(
            TreeChangedNode node)
        {
            // checking if it's a shelve revision
            return node.RevInfo.BranchId < 0L;
        }

        /// <summary>
        /// Added files always need their data. Otherwise data is needed only when the revision hash
        /// differs from the hash in the check-in data.
        /// </summary>
        static bool IsCoFileDataNeeded(
            ClientCheckinItemData ciData, TreeChangedNode node)
        {
            if (node.Added)
                return true;

            return !node.RevInfo.Hash.Equals(ciData.Hash);
        }

        static void LogDebugMessage(
            string message, 
            ICheckinChangedPathResolver chgPathResolver,
            TreeChangedNode node)
        {
            // Returns early so the client path is resolved only when debug logging is on.
            if(!mLog.IsDebugEnabled()) return;
            mLog.DebugFormat(message, chgPathResolver.GetClientPath(node));
        }

        private static readonly ILog mLog = LogManager.GetLogger("Checkin");
    }
}
