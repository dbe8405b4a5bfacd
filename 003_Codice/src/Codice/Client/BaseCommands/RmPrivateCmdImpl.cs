/*
 * Deletes private files and directories under the given paths. It resolves each path's workspace,
 * then walks the file system alongside the workspace tree. Only nodes with no tree node are
 * deleted, and ignored or cloaked ones are skipped unless DeleteIgnored is set. Every outcome is
 * tallied in RmPrivateResults and printed at the end. DryRun performs the same walk and reporting
 * without touching the disk. The command returns 0 when every top-level path succeeds and 1
 * otherwise.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using System.Collections.Generic;
using System.IO;

namespace Codice.Client.BaseCommands
{
    public class RmPrivateCmdImpl : CmdImpl
    {
        public class Options
        {
            public bool Recursive;
            public bool Verbose;
            public bool DryRun;
            public bool DeleteIgnored;
        }

        public RmPrivateCmdImpl(ICmdNotifier notifier) : base(notifier)
        {
        }

        /// <summary>
        /// Empty input returns 0 and prints nothing.
        /// </summary>
        public int RemovePrivateFiles(string[] paths, Options options)
        {
            if (paths.Length == 0) return 0;
            paths = BaseServices.FixPaths(paths);
            if(options.Recursive) paths = PathHelper.FilterPathsForRecursiveOperation(paths);

            IWorkspaceHandler wkHandler = CmConnection.Get().GetWorkspaceHandler();

            // All workspaces are resolved before any deletion, so a path outside a workspace
            // throws before anything is removed.
            WorkspaceInfo[] wkInfos = new WorkspaceInfo[paths.Length];
            for (int i = 0; i < paths.Length; i++)
            {
                wkInfos[i] = wkHandler.GetWorkspaceFromPath(paths[i]);
                if (wkInfos[i] == null) throw new CmException("ISNOT_WK", paths[i]);
            }

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
            FsReader fsReader = new FsReader();

            RmPrivateResults results = new RmPrivateResults(options.Verbose);
            bool returnErrorCode = true;

            for (int i = 0; i < paths.Length; i++)
            {
                WorkspaceInfo wkInfo = wkInfos[i];
                // With DeleteIgnored both filters are null, so IsIgnored is always false and
                // ignored or cloaked items are deleted as well.
                IIgnoredFilter ignoredFilter = options.DeleteIgnored ? null : 
                    WkIgnoredFilesFilter.CreateForWorkspace(GlobalConfig.Instance, wkInfo, true);
                ICloakedFilter cloakedFilter = options.DeleteIgnored ? null :
                    WkCloakedFilesFilter.CreateForWorkspace(GlobalConfig.Instance, wkInfo, true);

                // A null tree node means the path is private. In recursive mode the controlled
                // subtree is fetched so children can be matched.
                WorkspaceTreeNode wkTreeNode =
                    wkTreeHandler.GetWorkspaceTree(wkInfo, paths[i], options.Recursive);

                // One false top-level result turns the exit code to 1. Failures inside a
                // controlled directory's children do not, because that branch returns true.
                returnErrorCode &= Delete(wkTreeNode, fsReader.GetFsNodeFromPath(paths[i]), paths[i], wkInfo.ClientPath,
                    options, fsReader, ignoredFilter, cloakedFilter, results);
            }

            results.PrintResults(NotifyMessage);

            if(options.DryRun)NotifyMessage(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DeletePrivateDryrun));

            return returnErrorCode ? 0 : 1;
        }

        /// <summary>
        /// Decides per node. Controlled files and, outside recursive mode, controlled directories
        /// are skipped. Private files are deleted unless ignored. Private directories go to
        /// DeletePrivateDirectory. Controlled directories are descended into by matching children
        /// by name.
        /// </summary>
        static bool Delete(WorkspaceTreeNode wkTreeNode, FsNode node, string path, string wkPath,
            Options options, FsReader fsReader, IIgnoredFilter ignoredFilter, ICloakedFilter cloakedFilter,
            RmPrivateResults results)
        {
            if (!node.IsDir && wkTreeNode != null)
            {
                results.SkipControlledFile(wkPath, path);
                return false;
            }

            if (node.IsDir && wkTreeNode != null && !options.Recursive)
            {
                results.SkipControlledDirectory(wkPath, path);
                return false;
            }

            if (node.IsMissing)
            {
                results.SkipMissingFileOrDirectory(wkPath, path);
                return false;
            }

            if (!node.IsDir)
            {
                if (IsIgnored(path, ignoredFilter, cloakedFilter))
                {
                    results.SkipIgnoredFile(wkPath, path);
                    return false;
                }

                // Already guaranteed by the first check, which skips any file with a tree node.
                CmAssert.AssertIsNull(wkTreeNode, "Error: deleting controlled file");

                if(!options.DryRun) BaseServices.DeleteFile(path);
                results.FileDelete(wkPath, path);
                return true;
            }

            if(wkTreeNode == null)
            {
                if (IsIgnored(path, ignoredFilter, cloakedFilter))
                {
                    results.SkipIgnoredDirectory(wkPath, path);
                    return false;
                }

                return DeletePrivateDirectory(path, wkPath, options, fsReader, ignoredFilter, cloakedFilter, results);
            }

            // The controlled directory itself is never deleted. Only its private descendants are,
            // and the children's results are ignored.
            IReadOnlyList<FsNode> nodes = fsReader.GetNodes(path);

            for (int i = 0; i < nodes.Count; i++)
            {
                FsNode child = nodes[i];
                Delete(FindWorkspaceTreeNode(wkTreeNode.Children, child.Name), child, Path.Combine(
                    path, child.Name), wkPath, options, fsReader, ignoredFilter, cloakedFilter, results);
            }

            return true;
        }

        /// <summary>
        /// Deletes the contents depth first and removes the directory only if nothing beneath it
        /// was skipped. Example: d holds an ignored x.log and a file y. y is deleted, x.log is
        /// skipped, d is kept, and false propagates so every ancestor directory is kept too.
        /// </summary>
        static bool DeletePrivateDirectory(string path, string wkPath,
            Options options, FsReader fsReader,
            IIgnoredFilter ignoredFilter, ICloakedFilter cloakedFilter,
            RmPrivateResults results)
        {
            bool bSkipIgnoredUnseenFile = true;

            IReadOnlyList<FsNode> nodes = fsReader.GetNodes(path);
            for (int i = 0; i < nodes.Count; i++)
            {
                FsNode child = nodes[i];
                string childPath = Path.Combine(path, child.Name);

                if (IsIgnored(childPath, ignoredFilter, cloakedFilter))
                {
                    if (child.IsDir)
                        results.SkipIgnoredDirectory(wkPath, childPath);
                    else
                        results.SkipIgnoredFile(wkPath, childPath);

                    bSkipIgnoredUnseenFile = false;
                    continue;
                }

                if (!child.IsDir)
                {
                    if (!options.DryRun) BaseServices.DeleteFile(childPath);
                    results.FileDelete(wkPath, childPath);
                    continue;
                }

                bSkipIgnoredUnseenFile &= DeletePrivateDirectory(childPath, wkPath,
                    options, fsReader, ignoredFilter, cloakedFilter, results);
            }

            // Deleting a directory that still holds skipped items would fail or lose them, so the
            // directory stays.
            if (!bSkipIgnoredUnseenFile) return false;

            if (!options.DryRun) BaseServices.DeleteDirectory(path);
            results.DirectoryDelete(wkPath, path);
            return true;
        }

        static bool IsIgnored(string path, IIgnoredFilter ignoredFilter, ICloakedFilter cloakedFilter)
        {
            return (ignoredFilter != null && ignoredFilter.IsIgnored(path)) ||
                (cloakedFilter != null && cloakedFilter.IsCloaked(path));
        }

        /// <summary>
        /// Linear search by exact name. Null children mean no match, so the child is handled as
        /// private.
        /// </summary>
        static WorkspaceTreeNode FindWorkspaceTreeNode(IEnumerable<WorkspaceTreeNode> wkTreeNodes, string name)
        {
            if (wkTreeNodes == null) return null;

            foreach (WorkspaceTreeNode node in wkTreeNodes)
            {
                if (node.Name == name) return node;
            }

            return null;
        }

        private delegate void Notify(string message);

        /// <summary>
        /// Holds the counters plus, only in verbose mode, one message per item. Messages are
        /// printed after the summaries.
        /// </summary>
        private class RmPrivateResults
        {
            int mSuccessfulFileDeletes;
            int mSuccessfulDirectoryDeletes;

            int mFailedFileDeletes;
            int mFailedDirectoryDeletes;
            List<string> mOutputStrings = new List<string>();

            bool mVerbose;

            internal RmPrivateResults(bool verbose)
            {
                mVerbose = verbose;
            }

            internal void FileDelete(string wkPath, string path)
            {
                mSuccessfulFileDeletes++;
                if(mVerbose)mOutputStrings.Add(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DeletedPrivateFile),
                    BaseServices.GetItemServerPath(wkPath, path)));
            }

            internal void DirectoryDelete(string wkPath, string path)
            {
                mSuccessfulDirectoryDeletes++;
                if(mVerbose)mOutputStrings.Add(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DeletedPrivateDirectory),
                    BaseServices.GetItemServerPath(wkPath, path)));
            }

            internal void SkipControlledFile(string wkPath, string path)
            {
                mFailedFileDeletes++;
                if(mVerbose)mOutputStrings.Add(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DeletePrivateSkipControlledFile),
                    BaseServices.GetItemServerPath(wkPath, path)));
            }

            internal void SkipControlledDirectory(string wkPath, string path)
            {
                mFailedDirectoryDeletes++;
                if(mVerbose)mOutputStrings.Add(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DeletePrivateSkipControlledDir),
                    BaseServices.GetItemServerPath(wkPath, path)));
            }

            internal void SkipIgnoredFile(string wkPath, string path)
            {
                mFailedFileDeletes++;
                if(mVerbose)mOutputStrings.Add(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DeletePrivateSkipIgnoredFile),
                    BaseServices.GetItemServerPath(wkPath, path)));
            }

            internal void SkipIgnoredDirectory(string wkPath, string path)
            {
                mFailedDirectoryDeletes++;
                if(mVerbose)mOutputStrings.Add(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DeletePrivateSkipIgnoredDir),
                    BaseServices.GetItemServerPath(wkPath, path)));
            }

            /// <summary>
            /// Missing items count as file failures, even when they were directories.
            /// </summary>
            internal void SkipMissingFileOrDirectory(string wkPath, string path)
            {
                mFailedFileDeletes++;
                if(mVerbose)mOutputStrings.Add(string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DeletePrivateSkipMissingFileOrDirectory),
                    BaseServices.GetItemServerPath(wkPath, path)));
            }

            internal void PrintResults(Notify notify)
            {
                notify.Invoke(string.Format(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.DeletePrivateDeletesSummary),
                    mSuccessfulFileDeletes, mSuccessfulDirectoryDeletes));

                // The failure summary appears only when something was skipped.
                if (mFailedFileDeletes > 0 || mFailedDirectoryDeletes > 0)
                {
                    notify.Invoke(string.Format(BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.DeletePrivateFailuresSummary),
                        mFailedFileDeletes, mFailedDirectoryDeletes));
                }

                foreach (string message in mOutputStrings)
                {
                    notify.Invoke(message);
                }
            }
        }
    }
}
