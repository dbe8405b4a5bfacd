/*
 * Computes the version-control status of a path, and optionally of everything below it, and
 * returns one StatusResult per visited item. The public GetStatus checks whether the path is a
 * file or directory on disk and builds the shared resolvers and optional ignore filter. It then
 * hands off to a recursive GetStatus that resolves the workspace and its tree node, classifies the
 * item in PrintStatusForItem and walks disk entries. PrintStatus records each result and, when a
 * notifier exists, also displays it, with revision, repository and branch details if requested.
 * Almost every step adds its elapsed ticks to a GetStatusTimer that GetStatistics returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class GetStatusCmdImpl : CmdImpl
    {
        /// <summary>
        /// Both handlers are fetched once from the shared connection in the constructor and reused
        /// for every status call on this instance.
        /// </summary>
        IWorkspaceHandler mWkHandler;
        IWorkspaceTreeHandler mTreeHandler;

        /// <summary>
        /// Most counters are added to with +=, and GetStatus only resets the start time, so
        /// repeated calls on one instance keep accumulating unless the timer's Reset is called.
        /// </summary>
        GetStatusTimer mTimer = new GetStatusTimer();

        /// <summary>
        /// Turns a tree node's RepSpec into the RepositoryInfo that is displayed when revision
        /// details are requested.
        /// </summary>
        SpecResolver mSpecResolver = new SpecResolver();

        public GetStatusCmdImpl(Codice.Client.Commands.ICmdNotifier notifier) : base(notifier)
        {
            mWkHandler = Codice.Client.Common.CmConnection.Get().GetWorkspaceHandler();
            mTreeHandler = Codice.Client.Common.CmConnection.Get().GetWorkspaceTreeHandler();
        }

        public IList GetStatus(string path, GetStatusModifiers flags)
        {
            mTimer.Start(Environment.TickCount);

            long time_0 = Environment.TickCount;

            // A path that is neither an existing file nor an existing directory counts as not on
            // disk, yet it can still have a node in the workspace tree.
            bool bIsFile = System.IO.File.Exists(path);

            bool bIsOnDisk = (bIsFile || System.IO.Directory.Exists(path));

            BranchResolver resolver = new BranchResolver();

            IgnoredFilesFilter ignored = null;

            PathResolver pathResolver = new PathResolver();

            // The ignore filter exists only when WithIgnoredInfo is set; every later use of it is
            // guarded by the same flag, so it is never dereferenced while null.
            if ((flags & GetStatusModifiers.WithIgnoredInfo) == GetStatusModifiers.WithIgnoredInfo)
            {
                ignored = new IgnoredFilesFilter(GlobalConfig.Instance, true);
                ignored.UseCachedWorkspaces = true;
            }

            mTimer.beforeRecurseTime += (Environment.TickCount - time_0);

            List<StatusResult> result = new List<StatusResult>();

            long time_1 = Environment.TickCount;

            // The top call passes a null tree node and null workspace, which makes the recursive
            // method resolve both from the path.
            GetStatus(
                path,
                bIsFile,
                bIsOnDisk,
                null,
                null,
                pathResolver,
                resolver,
                ignored,
                flags,
                result);

            // Assigned rather than added, so this counter always holds only the latest call's
            // recursive time.
            mTimer.getStatusRecursive = Environment.TickCount - time_1;

            return result;
        }

        /// <summary>
        /// Recursive worker that appends results in depth-first order, each directory before its
        /// contents. It takes the workspace and tree node from the caller when they are already
        /// known.
        /// </summary>
        void GetStatus(
            string path, 
            bool bIsFile, 
            bool bIsOnDisk,
            WorkspaceTreeNode wkTreeNode,
            WorkspaceInfo wkInfo,
            PathResolver resolver,
            BranchResolver brResolver,
            IgnoredFilesFilter ignored, 
            GetStatusModifiers flags,
            List<StatusResult> result)
        {
            // Resolution happens on the top call and again for any subtree reached while no
            // workspace is known, because a null wkInfo is passed down unchanged.
            if (wkInfo == null)
            {
                long time_1 = Environment.TickCount;

                path = resolver.GetPath(path, false);

                mTimer.pathResolverTime += (Environment.TickCount - time_1);

                long time_2 = Environment.TickCount;

                wkInfo = GetWorkspaceInfo(
                    path,
                    bIsFile,
                    bIsOnDisk,
                    ignored,
                    flags);

                mTimer.getWorkspaceInfoTime += (Environment.TickCount - time_2);

                if (wkInfo != null)
                {
                    long time_3 = Environment.TickCount;

                    // The Recurse flag is passed on so the handler can decide how much of the tree
                    // to load below this path.
                    wkTreeNode = mTreeHandler.GetWorkspaceTree(
                            wkInfo,
                            path,
                            (flags & GetStatusModifiers.Recurse) == GetStatusModifiers.Recurse);

                    // From here on the reported path is the tree node's Name, not the string the
                    // caller passed in.
                    if (wkTreeNode != null)
                        path = wkTreeNode.Name;

                    mTimer.getWorkspaceTreeTime += (Environment.TickCount - time_3);
                }
            }

            // A file is classified once and the method returns; the recursive walk below applies
            // only to directories.
            if (bIsFile)
            {
                long time_1 = Environment.TickCount;

                ILog log = LogManager.GetLogger("daylights");
                // Logs the last write time in both UTC and local time under the "daylights"
                // logger, so time-zone related mismatches in change detection can be traced.
                log.DebugFormat("The file utc date for {0} is {1:yyyy/MM/dd hh:mm:ss.FFF} ({1:O}).", path, System.IO.File.GetLastWriteTimeUtc(path));
                log.DebugFormat("The file local date for {0} is {1:yyyy/MM/dd hh:mm:ss.FFF} ({1:O}).", path, System.IO.File.GetLastWriteTime(path));

                PrintStatusForItem(
					path,
                    wkTreeNode,
					bIsOnDisk,
					wkInfo,
					ignored,
					flags,
                    brResolver,
					result);

                mTimer.printMethodTime += (Environment.TickCount - time_1);

                return;
            }

            long time_4 = Environment.TickCount;

            // A directory, or a path missing from disk, is reported itself before any of its
            // children.
            PrintStatusForItem(
                path,
                wkTreeNode,
                bIsOnDisk,
                wkInfo,
                ignored,
                flags,
                brResolver,
                result);

            mTimer.printMethodTime += (Environment.TickCount - time_4);

            // A path that is not on disk has nothing to list, so its status is the only result.
            if (!bIsOnDisk)
                return;

            if ((flags & GetStatusModifiers.Recurse) != GetStatusModifiers.Recurse)
                return;

            long time_5 = Environment.TickCount;

            FsReader reader = new FsReader();
            IReadOnlyList<FsNode> fsNodes = reader.GetNodes(path);

            mTimer.fsNodesTime += (Environment.TickCount - time_5);

            // A null listing ends the walk for this directory after its own status has been added.
            if (fsNodes == null)
                return;

            // Only entries found on disk are visited here, so tree nodes without a disk entry
            // below this directory get no result from this loop.
            foreach (FsNode node in fsNodes)
            {
                WorkspaceTreeNode wkNode = null;

                // Each disk entry is matched by a linear scan of the node's children using
                // PathHelper.IsSamePath; the first match wins.
                if (wkTreeNode != null && wkTreeNode.HasChildren)
                {
                    foreach (WorkspaceTreeNode child in wkTreeNode.Children)
                    {
                        long time_6 = Environment.TickCount;

                        bool isSameFile = PathHelper.IsSamePath(node.Name, child.Name);

                        mTimer.isSameFileCheck += (Environment.TickCount - time_6);

                        if (isSameFile)
                        {
                            wkNode = child;
                            break;
                        }
                    }
                }

                long time_7 = Environment.TickCount;

                string newPath;
                // When a tree node matches, its Name spelling builds the child path. For example,
                // disk entry "readme.txt" matched to child "README.txt" under "C:\wk" gives
                // "C:\wk\README.txt".
                if (wkNode == null)
                {
                    newPath = Path.Combine(path, node.Name);
                }
                else
                {
                    newPath = Path.Combine(path, wkNode.Name);
                }

                mTimer.pathCombineTime += (Environment.TickCount - time_7);

                if (node.IsDir)
                {
                    // Subdirectories recurse with bIsOnDisk set to true because they came from the
                    // disk listing. The already known workspace and matched node are passed on, so
                    // nothing is resolved again.
                    GetStatus(
                        newPath,
                        false,
                        true,
                        wkNode,
                        wkInfo,
                        resolver,
                        brResolver,
                        ignored,
						flags,
						result);
                }
				else
				{
					long time_8 = Environment.TickCount;

					// Files are classified directly instead of recursing, which skips the
					// existence checks and the logging done for a top-level file.
					PrintStatusForItem(
						newPath,
						wkNode,
						true,
						wkInfo,
						ignored,
						flags,
                        brResolver,
                        result);

                    mTimer.printMethodTime += (Environment.TickCount - time_8);
                }
            }
        }

        public GetStatusTimer GetStatistics()
        {
            return mTimer;
        }

        /// <summary>
        /// Looks up the workspace owning the path and, when ignore info is wanted, registers it
        /// with the filter so that workspace's ignore rules apply to later IsIgnored checks.
        /// </summary>
        WorkspaceInfo GetWorkspaceInfo(
            string path,
            bool bIsFile,
            bool bIsOnDisk,
            IgnoredFilesFilter ignored,
            GetStatusModifiers flags)
        {
            WorkspaceInfo wkInfo = mWkHandler.GetWorkspaceFromPath(path);
            if (wkInfo == null)
                return null;

            // The filter is non-null under this flag because the public GetStatus builds it under
            // the same condition.
            if ((flags & GetStatusModifiers.WithIgnoredInfo) == GetStatusModifiers.WithIgnoredInfo)
                ignored.AddWk(wkInfo);

            return wkInfo;
        }

        /// <summary>
        /// Picks exactly one status per item and hands it to PrintStatus. The order of the checks
        /// matters: without a tree node, not-on-disk wins over not-in-workspace, which wins over
        /// ignored, which wins over not-controlled.
        /// </summary>
        void PrintStatusForItem(
            string path,
            WorkspaceTreeNode wkTreeNode,
            bool isOnDisk,
            WorkspaceInfo wkInfo,
            IgnoredFilesFilter exclusions,
            GetStatusModifiers flags,
            BranchResolver brResolver,
            List<StatusResult> result)
        {
            if (wkTreeNode == null)
            {
                // A path with no tree node that is also missing from disk is reported as
                // NotOnDisk, even when it is outside any workspace.
                if (!isOnDisk)
                {
                    PrintStatus(path, Codice.Client.Commands.Status.NotOnDisk, wkTreeNode, flags, brResolver, result);
                    return;
                }

                if (wkInfo == null)
                {
                    PrintStatus(path, Codice.Client.Commands.Status.NotInWorkspace, wkTreeNode, flags, brResolver, result);
                    return;
                }

                // Items are reported as Ignored only when WithIgnoredInfo is requested; otherwise
                // ignored files come out as NotControlled.
                if ((flags & GetStatusModifiers.WithIgnoredInfo) == GetStatusModifiers.WithIgnoredInfo)
                {
                    long time_1 = Environment.TickCount;

                    bool bIsExcluded = exclusions.IsIgnored(path);

                    mTimer.checkExcludedTime += (Environment.TickCount - time_1);

                    if (bIsExcluded)
                    {
                        PrintStatus(path, Codice.Client.Commands.Status.Ignored, wkTreeNode, flags, brResolver, result);
                        return;
                    }
                }

                PrintStatus(path, Codice.Client.Commands.Status.NotControlled, wkTreeNode, flags, brResolver, result);
                return;
            }

            // RevInfo is read without a null check, so any tree node reaching this point must
            // carry revision info.
            if (wkTreeNode.RevInfo.CheckedOut)
            {
                // A checked-out node whose ParentId is -1 counts as Added only when WithAddedInfo
                // is set. For example, such a node missing from disk, with WithAddedInfo but
                // without WithNotOnDiskInfo, is reported as Added.
                if ((flags & GetStatusModifiers.WithAddedInfo) == GetStatusModifiers.WithAddedInfo &&
                        wkTreeNode.RevInfo.ParentId == -1)
                {
                    if (!isOnDisk && (flags & GetStatusModifiers.WithNotOnDiskInfo) == GetStatusModifiers.WithNotOnDiskInfo)
                        PrintStatus(path, Codice.Client.Commands.Status.AddedNotOnDisk, wkTreeNode, flags, brResolver, result);
                    else
                        PrintStatus(path, Codice.Client.Commands.Status.Added, wkTreeNode, flags, brResolver, result);
                }
                else
                {
                    if (!isOnDisk && (flags & GetStatusModifiers.WithNotOnDiskInfo) == GetStatusModifiers.WithNotOnDiskInfo)
                        PrintStatus(path, Codice.Client.Commands.Status.CheckoutNotOnDisk, wkTreeNode, flags, brResolver, result);
                    else
                        PrintStatus(path, Codice.Client.Commands.Status.CheckOut, wkTreeNode, flags, brResolver, result);
                }
            }
            else
            {
                if (isOnDisk)
                {
                    // Content changes are looked for only on items that are present on disk and
                    // not checked out; checked-out items never reach this test.
                    if (IsChanged(path, wkTreeNode, flags))
                    {
                        PrintStatus(path, Codice.Client.Commands.Status.Changed, wkTreeNode, flags, brResolver, result);
                        return;
                    }
                }

                // Without WithNotOnDiskInfo, a checked-in item missing from disk is reported as
                // Controlled.
                if (!isOnDisk && (flags & GetStatusModifiers.WithNotOnDiskInfo) == GetStatusModifiers.WithNotOnDiskInfo)
                    PrintStatus(path, Codice.Client.Commands.Status.CheckinNotOnDisk, wkTreeNode, flags, brResolver, result);
                else
                    PrintStatus(path, Codice.Client.Commands.Status.Controlled, wkTreeNode, flags, brResolver, result);
            }
        }

        /// <summary>
        /// The result is always appended, even without a notifier. Display happens only when a
        /// notifier exists, with the short form (path and state) or the long form (adding revision,
        /// repository and branch info).
        /// </summary>
        void PrintStatus(
            string path,
            Codice.Client.Commands.Status state,
            WorkspaceTreeNode wkTreeNode,
            GetStatusModifiers flags,
            BranchResolver brResolver,
            List<StatusResult> result)
        {
            StatusResult status = new StatusResult();
            status.Path = path;
            status.State = state;

            result.Add(status);

            if (mCmdNotifier == null)
                return;

            // The long form needs a tree node, so uncontrolled or missing items always use the
            // short form even when revision info is requested.
            if ((flags & GetStatusModifiers.WithLoadedRevisionInfo) != GetStatusModifiers.WithLoadedRevisionInfo ||
                wkTreeNode == null)
            {
                long time_8 = Environment.TickCount;

                DisplayObject(new object[] { path, state });

                mTimer.displayObjectsTime += (Environment.TickCount - time_8);

                return;
            }

            // Repository lookup happens before the timer starts and is not counted in
            // displayObjectsTime; the branch lookup inside the array is counted.
            RepositoryInfo repInfo = mSpecResolver.GetRepInfo(wkTreeNode.RepSpec);

            long time_9 = Environment.TickCount;

            DisplayObject(new object[] 
                    {
                        path, 
                        state, 
                        wkTreeNode.RevInfo, 
                        repInfo, 
                        brResolver.GetBranchInfo(
                               wkTreeNode.RepSpec, wkTreeNode.RevInfo.BranchId)
                    });

            mTimer.displayObjectsTime += (Environment.TickCount - time_9);
        }

        /// <summary>
        /// Reports a change only when WithChangedInfo is set and the node is not a directory;
        /// otherwise it compares the file on disk with the node's stored local info.
        /// </summary>
        bool IsChanged(string path, WorkspaceTreeNode wkTreeNode, GetStatusModifiers flags)
        {
            long time_1 = Environment.TickCount;
            // The try/finally adds the elapsed time to checkChangedTime on every return path,
            // including both early returns.
            try
            {
                if ((flags & GetStatusModifiers.WithChangedInfo) != GetStatusModifiers.WithChangedInfo)
                    return false;

                if (wkTreeNode.RevInfo.Type == Codice.CM.Common.EnumRevisionType.enDirectory)
                    return false;

                return ChangedFileChecker.IsChanged(wkTreeNode.LocalInfo, path, false, false);
            }
            finally
            {
                mTimer.checkChangedTime += (Environment.TickCount - time_1);
            }
        }
    }
}
