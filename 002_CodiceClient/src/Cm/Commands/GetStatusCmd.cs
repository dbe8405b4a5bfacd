/*
 * Reports the version-control status of each path given on the command line. Execute turns the
 * options into a GetStatusModifiers flag set and chooses an output format. For each argument,
 * GetStatusCmdImpl then resolves the workspace and its tree and walks the item, plus its on-disk
 * children when recursing. It classifies each item and collects StatusResult entries. PrintStatus
 * hands object arrays to DisplayObject, and DoDisplayObject formats arrays of that shape using the
 * fields Execute set earlier. One GetStatusTimer is shared by all arguments; it gathers tick-count
 * timings that are always logged and are printed only with --stats.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using Codice.Client.Commands;
using Codice.Client.BaseCommands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.Cm.Commands
{
    /// <summary>
    /// Console front end: DoGetDescription, DoGetUsage and DoGetHelp only look up localized text,
    /// while Execute and DoDisplayObject hold the logic.
    /// </summary>
    internal class GetStatusCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_GETSTATUS");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_GETSTATUS");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                "CMD_HELP_GETSTATUS");
        }

        /// <summary>
        /// Returns 1 for a rejected option or when no path argument is read, -1 when a CmException
        /// escapes the status walk, and 0 otherwise. Any other exception type propagates to the
        /// caller.
        /// </summary>
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string strError;
            // Any option outside this list fails the command with the checker's message before any
            // status work starts.
            if (!CheckCommandOptions.Check(cla,
                new string[] { "--format", "-R", "-r", 
                    "--recursive", "--withaddinfo", 
                    "--withchangedinfo", 
                    "--withignoredinfo", 
                    "--withfullinfo", 
                    "--withrevinfo", "--stats" },
                out strError))
            {
                notifier.NotifyError(strError);
                return 1;
            }

            GetStatusModifiers flags = GetStatusModifiers.None;

            if (cla.IsRecursive())
                flags |= GetStatusModifiers.Recurse;

            // --withfullinfo turns on added, changed, ignored and not-on-disk reporting, and the
            // three individual options are then not consulted. WithNotOnDiskInfo can only be set
            // through this option, so the NotOnDisk-dependent states in PrintStatusForItem appear
            // only with it.
            if (cla["--withfullinfo"] != null)
            {
                flags |= GetStatusModifiers.WithAddedInfo;
                flags |= GetStatusModifiers.WithChangedInfo;
                flags |= GetStatusModifiers.WithIgnoredInfo;
                flags |= GetStatusModifiers.WithNotOnDiskInfo;
            }
            else
            {
                if (cla["--withaddinfo"] != null)
                    flags |= GetStatusModifiers.WithAddedInfo;

                if (cla["--withchangedinfo"] != null)
                    flags |= GetStatusModifiers.WithChangedInfo;

                if (cla["--withignoredinfo"] != null)
                    flags |= GetStatusModifiers.WithIgnoredInfo;
            }

            // Revision info is independent of the other options; mbWithRevInfo makes
            // DoDisplayObject expect the five-element arrays PrintStatus builds when this flag is
            // set.
            if (cla["--withrevinfo"] != null)
            {
                flags |= GetStatusModifiers.WithLoadedRevisionInfo;
                mbWithRevInfo = true;
            }

            string statusStringFormat = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DEFAULT_GETSTATUS_FORMAT_STRING);

            // The sample array mirrors the seven arguments DoDisplayObject passes in revision
            // mode: path, status, id, parentId, timestamp, branch string and repository string.
            if (mbWithRevInfo)
            {
                // recover default value 
                mFormat = FormatString.GetInfoFormatString(cla["--format"], 
                    statusStringFormat, 
                    // format sample
                    new object[] { "path", "status", 1, /* id=1 */ 
                        1, /* parentId=1 */
                        DateTime.MinValue, "br:/main#1",
                        "rep:codice@repserver:localhost:8084"});
                // In revision mode the status is always printed as its integer value, never as a
                // localized label.
                mbUseDefaultStatusString = false;
            }
            else
            {
                mFormat = FormatString.GetInfoFormatString(cla["--format"],
                    statusStringFormat, new object[] { "path", "status" });
                // Localized status labels are used only when the resolved format equals the
                // default string, for example when --format is absent. Any custom format prints
                // the numeric status instead.
                mbUseDefaultStatusString = (mFormat == statusStringFormat);
            }

            try
            {
                string strArgument;
                // A single implementation object serves every argument, so its timer fields add up
                // across all paths.
                GetStatusCmdImpl cmdImpl = new GetStatusCmdImpl(notifier);
                while ((strArgument = cla.ReadArgument()) != null)
                {
                    // Each call returns that path's result list, which is discarded here; the
                    // output comes from the DisplayObject calls made during the walk.
                    cmdImpl.GetStatus(strArgument, flags);
                }

                // GetStatus restarts the timer on each call and overwrites getStatusRecursive.
                // With two path arguments, the total time therefore spans from the start of the
                // second path's walk to this Stop, while the other counters cover both paths.
                GetStatusTimer timer = cmdImpl.GetStatistics();

                timer.Stop();

                string statsToLog = GetStatsString(timer);
                // The statistics are always written to the debug log, and are echoed to the user
                // only when --stats is given.
                if (cla["--stats"] != null)
                {
                    notifier.NotifyMessage(statsToLog);
                }

                mLog.Debug(statsToLog);
            }
            catch (CmException e)
            {
                notifier.NotifyError(e.Message);
                return -1;
            }

            // With no path argument the loop above does nothing, and the command falls through to
            // print usage and return 1.
            if (cla.ArgumentReadCount() > 0)
                return 0;

            notifier.NotifyError(GetUsage(cla));
            return 1;
        }

        /// <summary>
        /// Maps a Status to its localized label. Private and NotInWorkspace share one label, and
        /// any Status not listed here yields an empty string.
        /// </summary>
        static string GetDefaultStatusString(Status status)
        {
            switch (status)
            {
                case Status.Added:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.STATUS_ADDED);
                case Status.AddedCheckedOut:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.STATUS_ADDED_CHECKEDOUT);
                case Status.Changed:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.STATUS_CHANGED);
                case Status.CheckedOut:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.STATUS_CHECKEDOUT);
                case Status.CheckedOutMoved:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.STATUS_CHECKEDOUT_MOVED);
                case Status.CheckedIn:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.STATUS_CHECKEDIN);
                case Status.PrivateMoved:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.STATUS_PRIVATE_MOVED);
                case Status.Ignored:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.STATUS_IGNORED);
                case Status.NotFound:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.STATUS_NOT_FOUND);
                case Status.Private:
                case Status.NotInWorkspace:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.STATUS_PRIVATE);
            }

            return string.Empty;
        }

        /// <summary>
        /// The array from PrintStatus holds [0] path and [1] Status. In revision mode, items that
        /// have a workspace tree node also carry [2] RevisionInfo, [3] RepositoryInfo and [4]
        /// BranchInfo.
        /// </summary>
        protected override void DoDisplayObject(object obj)
        {
            object[] statusResult = obj as object[];

            if (mbWithRevInfo)
            {
                // These defaults are printed for items without revision data, such as private or
                // not-found entries that arrive as two-element arrays: id and parentId are -1, the
                // time is DateTime.MinValue, and the branch and repository strings are empty.
                long id = -1;
                long parentId = -1;
                DateTime timeStamp = DateTime.MinValue;
                string branchStr = string.Empty;
                string repStr = string.Empty;
                if (statusResult.Length == 5)
                {
                    RevisionInfo revInfo = statusResult[2] as RevisionInfo;
                    RepositoryInfo repInfo = statusResult[3] as RepositoryInfo;
                    BranchInfo brInfo = statusResult[4] as BranchInfo;

                    if (revInfo != null) 
                    {
                        id = revInfo.Id;
                        parentId = revInfo.ParentId;
                        timeStamp = revInfo.LocalTimeStamp;
                    }

                    if (brInfo != null)
                    {
                        // For example, branch name /main with changeset text 12 gives
                        // "br:/main#12", the same shape as the sample used when validating the
                        // format.
                        branchStr = string.Format("br:{0}#{1}", brInfo.Name,
                            revInfo.ChangesetToString());
                    }

                    if (repInfo != null)
                    {
                        // The server is passed through ResolveServer.ToDisplayString, giving text
                        // such as "rep:name@repserver:host:port".
                        repStr = string.Format("rep:{0}@repserver:{1}",
                            repInfo.Name, ResolveServer.ToDisplayString(repInfo.Server));
                    }
                }

                NotifyMessage(string.Format(mFormat, statusResult[0],
                    ((int)statusResult[1]).ToString(), id, parentId, timeStamp,
                    branchStr, repStr));
            }
            else if (mbUseDefaultStatusString)
            {
                NotifyMessage(string.Format(mFormat, statusResult[0],
                    GetDefaultStatusString((Status)statusResult[1])));
            }
            else
            {
                NotifyMessage(string.Format(mFormat, statusResult[0],
                    ((int)statusResult[1]).ToString())); 
            }
        }

        /// <summary>
        /// Builds a multi-line report with one "label: value" line per timer counter, each ending
        /// in Environment.NewLine. The values are millisecond differences of Environment.TickCount.
        /// </summary>
        string GetStatsString(GetStatusTimer timer)
        {
            StringBuilder statsString = new StringBuilder();
            statsString.Append(string.Format("Time Time Before Recurse: {0}{1}",
                timer.beforeRecurseTime, System.Environment.NewLine));
            statsString.Append(string.Format("Time fsNodes: {0}{1}",
                timer.fsNodesTime, System.Environment.NewLine));
            statsString.Append(string.Format("Time GetWorkspaceInfo: {0}{1}",
                timer.getWorkspaceInfoTime, System.Environment.NewLine));
            statsString.Append(string.Format("Time GetWorkspaceTree: {0}{1}",
                timer.getWorkspaceTreeTime, System.Environment.NewLine));
            statsString.Append(string.Format("Time IsSameFileCheck: {0}{1}",
                timer.isSameFileCheck, System.Environment.NewLine));
            statsString.Append(string.Format("Time PathResolver: {0}{1}",
                timer.pathResolverTime, System.Environment.NewLine));
            statsString.Append(string.Format("Time PathCombine: {0}{1}",
                timer.pathCombineTime, System.Environment.NewLine));
            statsString.Append(string.Format("Time CheckChanged: {0}{1}",
                timer.checkChangedTime, System.Environment.NewLine));
            statsString.Append(string.Format("Time CheckExcluded: {0}{1}",
                timer.checkExcludedTime, System.Environment.NewLine));
            statsString.Append(string.Format("Time DisplayObject: {0}{1}",
                timer.displayObjectsTime, System.Environment.NewLine));
            statsString.Append("Time per method" + System.Environment.NewLine);
            statsString.Append(string.Format("Time method Print: {0}{1}",
                timer.printMethodTime, System.Environment.NewLine,
                System.Environment.NewLine));
            statsString.Append(string.Format("Time method GetStatus (with recurse): {0}{1}",
                timer.getStatusRecursive, System.Environment.NewLine));
            statsString.Append(string.Format("Total time: {0}{1}",
                timer.GetTotalTime(), System.Environment.NewLine));

            return statsString.ToString();
        }

        #region Members

        /// <summary>
        /// Output format chosen by Execute and read by every DoDisplayObject call.
        /// </summary>
        string mFormat = string.Empty;
        /// <summary>
        /// Set by Execute when --withrevinfo is given; selects the seven-argument output path in
        /// DoDisplayObject.
        /// </summary>
        bool mbWithRevInfo = false;
        /// <summary>
        /// True only when the format is the default and revision mode is off; selects localized
        /// labels instead of numeric states.
        /// </summary>
        bool mbUseDefaultStatusString = false;

        static readonly ILog mLog = LogManager.GetLogger("GetStatusCmd");
        #endregion
    }

    /// <summary>
    /// One collected entry per reported item: the path as displayed and the state chosen by
    /// PrintStatusForItem.
    /// </summary>
    public class StatusResult
    {
        public string Path;
        public Status State;
    }

    /// <summary>
    /// Performs the status walk. It keeps the workspace handlers, a spec resolver and one timer for
    /// the lifetime of the object, so repeated GetStatus calls share them.
    /// </summary>
    public class GetStatusCmdImpl : CmdImpl
    {
        IWorkspaceHandler mWkHandler;
        IWorkspaceTreeHandler mTreeHandler;
        GetStatusTimer mTimer = new GetStatusTimer();
        SpecResolver mSpecResolver = new SpecResolver();

        /// <summary>
        /// Both handlers are taken from the current connection once, here, and reused by every
        /// walk.
        /// </summary>
        public GetStatusCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
            mWkHandler = CmConnection.Get().GetWorkspaceHandler();
            mTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
        }

        /// <summary>
        /// Entry point for one path. It records existence on disk, prepares per-call resolvers, and
        /// then starts the recursive walk with no tree node and no workspace so that the first
        /// level resolves both. Each call returns a fresh list holding only this path's results.
        /// </summary>
        public IList GetStatus(string path, GetStatusModifiers flags)
        {
            mTimer.Start(Environment.TickCount);

            long startTime = Environment.TickCount;

            // Existence is tested on the argument as given, before PathResolver normalizes it. A
            // path that is neither a file nor a directory is treated as not on disk.
            bool bIsFile = File.Exists(path);
            bool bIsOnDisk = bIsFile || Directory.Exists(path);
            BranchResolver brResolver = new BranchResolver();
            IgnoredFilesFilter ignored = null;
            PathResolver resolver = new PathResolver();

            // The ignore filter is created only when ignored info is requested; elsewhere it is
            // used only under this same flag, so a null filter is never dereferenced.
            if ((flags & GetStatusModifiers.WithIgnoredInfo) == GetStatusModifiers.WithIgnoredInfo)
            {
                ignored = new IgnoredFilesFilter(
                    Codice.Client.BaseCommands.Config.GlobalConfig.Instance, true);
                ignored.UseCachedWorkspaces = true;
            }

            mTimer.beforeRecurseTime += Environment.TickCount - startTime;

            var result = new List<StatusResult>();

            long getStatusTime = Environment.TickCount;

            GetStatus(path, bIsFile, bIsOnDisk, null, null, 
                resolver, brResolver, ignored,
                flags, result);

            // Assigned rather than added, so after several arguments this holds only the last
            // path's walk time.
            mTimer.getStatusRecursive = Environment.TickCount - getStatusTime;

            return result;
        }

        /// <summary>
        /// Recursive walk: each directory reports itself first, then each file in it, then recurses
        /// into each subdirectory. The workspace info and tree node are carried down so that
        /// lookups happen once per top-level path.
        /// </summary>
        void GetStatus(string path, bool bIsFile, bool bIsOnDisk,
            WorkspaceTreeNode wkTreeNode, WorkspaceInfo wkInfo, 
            PathResolver resolver, BranchResolver brResolver,
            IgnoredFilesFilter ignored, 
            GetStatusModifiers flags, List<StatusResult> result)
        {
            // The workspace is looked up only when the caller has none. That is the top-level
            // call, or a child of a path that was outside any workspace, in which case each
            // directory retries the lookup.
            if (wkInfo == null)
            {
                var startTime = Environment.TickCount;

                path = resolver.GetPath(path, false);

                mTimer.pathResolverTime += Environment.TickCount - startTime;

                startTime = Environment.TickCount;
                wkInfo = GetWorkspaceInfo(path, bIsFile, bIsOnDisk,
                    ignored, flags);
                
                mTimer.getWorkspaceInfoTime += Environment.TickCount - startTime;

                if (wkInfo != null)
                {
                    startTime = Environment.TickCount;

                    // The tree is fetched recursively only when recursion was requested. A found
                    // node's Name replaces the path, so later output and child paths use the
                    // tree's spelling.
                    wkTreeNode = mTreeHandler.GetWorkspaceTree(wkInfo, path, 
                        (flags & GetStatusModifiers.Recurse) == GetStatusModifiers.Recurse);

                    if (wkTreeNode != null)
                    {
                        path = wkTreeNode.Name;
                    }

                    mTimer.getWorkspaceTreeTime += Environment.TickCount - startTime;
                }
            }

            // A file yields exactly one result and is never descended into; its write times are
            // logged in both UTC and local form.
            if (bIsFile)
            {
                var startTime = Environment.TickCount;

                LogManager.GetLogger("daylights").DebugFormat(
                    "The file utc date for {0} is {1:yyyy/MM/dd hh:mm:ss.FFF} ({1:O}).", 
                    path, File.GetLastWriteTimeUtc(path));
                LogManager.GetLogger("daylights").DebugFormat(
                    "The file local date for {0} is {1:yyyy/MM/dd hh:mm:ss.FFF} ({1:O}).", 
                    path, File.GetLastWriteTime(path));


                PrintStatusForItem(path, wkTreeNode, bIsOnDisk, wkInfo, 
                    ignored, flags, brResolver, result);

                mTimer.printMethodTime += Environment.TickCount - startTime;

                return;   
            }
            else
            {
                var beforePrintTime = Environment.TickCount;

                PrintStatusForItem(path, wkTreeNode, bIsOnDisk, 
                    wkInfo, ignored, flags, brResolver, result);

                mTimer.printMethodTime += Environment.TickCount - beforePrintTime;

                // A missing path produces only its own entry, such as NotFound, and a directory is
                // walked further only with the Recurse flag.
                if (!bIsOnDisk)
                    return;

                if ((flags & GetStatusModifiers.Recurse) != GetStatusModifiers.Recurse)
                {
                    return;
                }

                var startTime = Environment.TickCount;

                FsReader reader = new FsReader();
                // Children come only from the disk listing, so tree items missing from disk below
                // the argument are never visited or reported.
                IReadOnlyList<FsNode> fsNodes = reader.GetNodes(path);

                mTimer.fsNodesTime += Environment.TickCount - startTime;

                if (fsNodes == null)
                    return;

                foreach (FsNode node in fsNodes) 
                {
                    WorkspaceTreeNode wkTreeChildNode = null;

                    // Each disk entry is matched to a tree child by a linear scan using
                    // PathHelper.IsSamePath, so the cost grows with entries times children.
                    if (wkTreeNode != null && wkTreeNode.HasChildren)
                    {
                        foreach (WorkspaceTreeNode wkTreeNodeCur in wkTreeNode.Children)
                        {
                            var startFileCheck = Environment.TickCount;

                            bool isSameFile = 
                                PathHelper.IsSamePath(node.Name, wkTreeNodeCur.Name);

                            mTimer.isSameFileCheck += Environment.TickCount - startFileCheck;

                            if (isSameFile) 
                            {
                                wkTreeChildNode = wkTreeNodeCur;
                                break;
                            }
                        }
                    }

                    var joinTime = Environment.TickCount;

                    string childPath;
                    // When a tree child matches, its name is used for the child path, so the
                    // tree's spelling wins over the disk's.
                    if (wkTreeChildNode == null)
                    {
                        childPath = Path.Combine(path, node.Name);
                    }
                    else 
                    {
                        childPath = Path.Combine(path, wkTreeChildNode.Name);
                    }

                    mTimer.pathCombineTime += Environment.TickCount - joinTime;

                    // Subdirectories recurse as on-disk directories and inherit the current
                    // workspace. Files are classified directly without another call.
                    if (node.IsDir)
                    {
                        GetStatus(childPath, false, true, wkTreeChildNode, 
                            wkInfo, resolver, brResolver,
                            ignored, flags,
                            result);
                    }
                    else
                    {
                        var printTime = Environment.TickCount;

                        PrintStatusForItem(childPath, wkTreeChildNode, 
                            true, wkInfo,
                            ignored, flags,
                            brResolver,
                            result);

                        mTimer.printMethodTime += Environment.TickCount - printTime; 
                    }
                }
            }
        }

        public GetStatusTimer GetStatistics()
        {
            return mTimer;
        }

        /// <summary>
        /// Looks up the workspace owning the path and, when ignored info is requested, registers it
        /// with the ignore filter so that IsIgnored can evaluate that workspace's rules.
        /// </summary>
        WorkspaceInfo GetWorkspaceInfo(string path, bool bIsFile, bool bIsOnDisk,
            IgnoredFilesFilter ignored, GetStatusModifiers flags)
        {
            WorkspaceInfo wkInfo = mWkHandler.GetWorkspaceFromPath(path);

            if (wkInfo != null &&
                (flags & GetStatusModifiers.WithIgnoredInfo) == GetStatusModifiers.WithIgnoredInfo)
            {
                ignored.AddWk(wkInfo);
            }

            return wkInfo;
        }

        /// <summary>
        /// Chooses one state per item. Without a tree node the result is NotFound if off disk,
        /// NotInWorkspace without a workspace, Ignored if filtered, and otherwise Private. A
        /// checked-out node is Added, or AddedCheckedOut when off disk, if added info is on and
        /// ParentId is -1; otherwise it is CheckedOut, or CheckedOutMoved when off disk. Any other
        /// node is Changed, PrivateMoved or CheckedIn.
        /// </summary>
        void PrintStatusForItem(string path, WorkspaceTreeNode wkTreeNode, bool isOnDisk, 
            WorkspaceInfo wkInfo, IgnoredFilesFilter exclusions, GetStatusModifiers flags,
            BranchResolver brResolver, List<StatusResult> result)
        {
            if (wkTreeNode == null)
            {
                if (!isOnDisk)
                {
                    PrintStatus(path, Status.NotFound, wkTreeNode, flags, brResolver, result);
                    return;
                }

                if (wkInfo == null)
                {
                    PrintStatus(path, Status.NotInWorkspace, wkTreeNode, flags, brResolver, result);
                    return;
                }

                if ((flags & GetStatusModifiers.WithIgnoredInfo) == GetStatusModifiers.WithIgnoredInfo)
                {
                    long startTime = Environment.TickCount;

                    bool bIgnored = exclusions.IsIgnored(path);

                    mTimer.checkExcludedTime += Environment.TickCount - startTime;

                    if (bIgnored)
                    {
                        PrintStatus(path, Status.Ignored, wkTreeNode, flags, brResolver, result);
                        return;
                    }
                }

                PrintStatus(path, Status.Private, wkTreeNode, flags, brResolver, result);
            }
            else if (wkTreeNode.RevInfo.CheckedOut)
            {
                if ((flags & GetStatusModifiers.WithAddedInfo) == GetStatusModifiers.WithAddedInfo &&
                    wkTreeNode.RevInfo.ParentId == -1)
                {
                    // The off-disk variants apply only with WithNotOnDiskInfo; without it a
                    // missing item reports its plain on-disk state.
                    if (!isOnDisk && (flags & GetStatusModifiers.WithNotOnDiskInfo) == GetStatusModifiers.WithNotOnDiskInfo)
                    {
                        PrintStatus(path, Status.AddedCheckedOut, wkTreeNode, flags, brResolver, result);
                        return;
                    }

                    PrintStatus(path, Status.Added, wkTreeNode, flags, brResolver, result);
                    return;
                }

                if (!isOnDisk && (flags & GetStatusModifiers.WithNotOnDiskInfo) == GetStatusModifiers.WithNotOnDiskInfo)
                {
                    PrintStatus(path, Status.CheckedOutMoved, wkTreeNode, flags, brResolver, result);
                    return;
                }

                PrintStatus(path, Status.CheckedOut, wkTreeNode, flags, brResolver, result);
            }
            else if (isOnDisk && IsChanged(path, wkTreeNode, wkInfo.IsDynamic, flags))
            {
                PrintStatus(path, Status.Changed, wkTreeNode, flags, brResolver, result);
                return;
            }
            else if (!isOnDisk && (flags & GetStatusModifiers.WithNotOnDiskInfo) == GetStatusModifiers.WithNotOnDiskInfo)
            {
                PrintStatus(path, Status.PrivateMoved, wkTreeNode, flags, brResolver, result);
            }
            else
            {
                PrintStatus(path, Status.CheckedIn, wkTreeNode, flags, brResolver, result);
            }
        }

        /// <summary>
        /// Every state is recorded in the result list first. Display happens only when a notifier
        /// exists, and revision details are attached only when they were requested and a tree node
        /// is present.
        /// </summary>
        void PrintStatus(string path, Status state, WorkspaceTreeNode wkTreeNode,
            GetStatusModifiers flags, BranchResolver brResolver, List<StatusResult> result)
        {
            StatusResult statusRes = new StatusResult();
            statusRes.Path = path;
            statusRes.State = state;
            result.Add(statusRes);

            if (mCmdNotifier == null)
                return;

            if ((flags & GetStatusModifiers.WithLoadedRevisionInfo) == 
                GetStatusModifiers.WithLoadedRevisionInfo && wkTreeNode != null)
            {
                RepositoryInfo repInfo = mSpecResolver.GetRepInfo(wkTreeNode.RepSpec);

                // The timing starts after the repository lookup, so displayObjectsTime covers the
                // branch lookup and the display but not GetRepInfo.
                long displayStartTime = Environment.TickCount;

                BranchInfo brInfo = brResolver.GetBranchInfo(wkTreeNode.RepSpec, wkTreeNode.RevInfo.BranchId);

                base.DisplayObject(new object[] { path, state, wkTreeNode.RevInfo, 
                    repInfo, brInfo });

                mTimer.displayObjectsTime += Environment.TickCount - displayStartTime;
            }
            else
            {
                long startTime = Environment.TickCount;
                base.DisplayObject(new object[] { path, state });
                mTimer.displayObjectsTime += Environment.TickCount - startTime;
            }
        }

        /// <summary>
        /// Returns false without changed info or for private revisions, and otherwise defers to
        /// ChangedFileChecker with the workspace's dynamic flag. The finally block records the
        /// elapsed time on every exit path.
        /// </summary>
        bool IsChanged(string path, WorkspaceTreeNode wkTreeNode, bool bIsVfs, GetStatusModifiers flags)
        {
            long startTime = Environment.TickCount;

            try
            {
                if ((flags & GetStatusModifiers.WithChangedInfo) != GetStatusModifiers.WithChangedInfo)
                {
                    return false;
                }

                if (wkTreeNode.RevInfo.Type == EnumRevisionType.ePrivate)
                    return false;

                return ChangedFileChecker.IsChanged(wkTreeNode.LocalInfo, path, bIsVfs, false);
            }
            finally 
            {
                mTimer.checkChangedTime += Environment.TickCount - startTime;
            }
        }
    }

    /// <summary>
    /// Holds millisecond counters taken from Environment.TickCount differences. Start takes a tick
    /// value from the caller, Stop reads the clock itself, and GetTotalTime is the span between
    /// them.
    /// </summary>
    public class GetStatusTimer
    {
        long mStartTime = 0;
        long mStopTime = 0;

        public long beforeRecurseTime = 0;
        public long pathResolverTime = 0;
        public long getWorkspaceInfoTime = 0;
        public long getWorkspaceTreeTime = 0;
        public long displayObjectsTime = 0;
        public long fsNodesTime = 0;
        public long isSameFileCheck = 0;
        public long checkChangedTime = 0;
        public long checkExcludedTime = 0;
        public long getStatusRecursive = 0;
        public long pathCombineTime = 0;
        public long printMethodTime = 0;

        public void Start(long startTime)
        {
            mStartTime = startTime;
        }

        public void Stop()
        {
            mStopTime = Environment.TickCount;
        }

        public long GetTotalTime()
        {
            return mStopTime - mStartTime;
        }

        public void Reset()
        {
            beforeRecurseTime = 0;
            pathResolverTime = 0;
            getWorkspaceInfoTime = 0;
            getWorkspaceTreeTime = 0;
            displayObjectsTime = 0;
            fsNodesTime = 0;
            isSameFileCheck = 0;
            checkChangedTime = 0;
            checkExcludedTime = 0;
            getStatusRecursive = 0;
            pathCombineTime = 0;
        }
    }
}
