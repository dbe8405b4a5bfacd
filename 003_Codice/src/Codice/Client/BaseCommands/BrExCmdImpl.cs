/*
 * Builds the Branch Explorer model for one repository and writes it to files. GetExplorerTree
 * works out the workspace's mount point, working branch, loaded changeset and checkout state. It
 * then turns the DisplayOptions into a date range, loads branch explorer data and pending merge
 * links, and passes all of it to BrExTreeBuilder. GetLayoutFromExplorerTree turns a tree into a
 * BrExLayout using the repository's hidden-branch settings. The file helpers write a tree in
 * binary Unicode form, read one back and print a layout, so SerializeLayoutToFile expects a file
 * made by the tree writer. Several workspace lookups log a warning and fall back to -1 or null
 * when they find nothing.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.BaseCommands.BranchExplorer;
using Codice.Client.BaseCommands.BranchExplorer.ExplorerData;
using Codice.Client.BaseCommands.BranchExplorer.ExplorerTree;
using Codice.Client.BaseCommands.BranchExplorer.Layout;
using Codice.Client.BaseCommands.LayoutFilters;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class BrExCmdImpl : CmdImpl
    {
        public BrExCmdImpl(ICmdNotifier notifier) : base(notifier) { }

        /// <summary>
        /// A new builder is made on each call. Hidden branches are looked up by repInfo.Name, so
        /// hiding settings go with the repository name. bCreateLayoutToBeSerialized is passed
        /// through unchanged; SerializeLayoutToFile sets it to true.
        /// </summary>
        public BrExLayout GetLayoutFromExplorerTree(
            RepositoryInfo repInfo,
            BrExTree explorerTree,
            DisplayOptions options,
            bool bCreateLayoutToBeSerialized)
        {
            BrExLayoutBuilder layoutBuilder = new BrExLayoutBuilder();
            HiddenBranchManager hiddenBranches = HiddenBranchManager.GetManagerForRepository(repInfo.Name);

            return layoutBuilder.CalculateLayout(explorerTree, hiddenBranches, options, bCreateLayoutToBeSerialized);
        }

        /// <summary>
        /// Gathers what the tree needs to know about the current workspace, then hands off to the
        /// overload that takes those values directly.
        /// </summary>
        public BrExTree GetExplorerTree(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            FilterCollection filters,
            DisplayOptions options,
            bool bForceCheckoutCset)
        {
            var workspaceTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            var mountPoint = workspaceTreeHandler.GetMountPointFromRep(wkInfo, repInfo);

            // This check runs before the working branch, checkout state and loaded changeset are
            // queried below.
            ApplicableWorkspaceCommandsChecker.CheckCommand(
                wkInfo, WorkspaceCommandType.Standard);

            BranchInfo workingBranch = GetWorkingBranch(workspaceTreeHandler, wkInfo, mountPoint);

            IBaseCommands baseCommands = new BaseCommandsImpl();

            BrExWorkspaceCheckoutInfo wkCoInfo = new BrExWorkspaceCheckoutInfo();
            // bForceCheckoutCset marks the workspace as having checkouts without asking
            // HasControlledChanges; the || short-circuits, so that query is skipped when forced.
            wkCoInfo.HasCheckotus = bForceCheckoutCset || baseCommands.HasControlledChanges(wkInfo);
            // CheckoutBranch stays unset when there are no checkouts or when no working branch
            // could be found.
            if (wkCoInfo.HasCheckotus && workingBranch != null)
                wkCoInfo.CheckoutBranch = workingBranch.GUID;

            // The loaded changeset is -1 for temporary workspaces or when the lookup throws. A
            // missing working branch becomes a null branch name.
            return GetExplorerTree(
                wkInfo,
                repInfo,
                filters,
                options,
                GetLoadedChangeset(workspaceTreeHandler, wkInfo, mountPoint),
                workingBranch != null ? workingBranch.Name : null,
                wkCoInfo);
        }

        /// <summary>
        /// options may be null; then the default date range is used and hidden branches are left
        /// out. The workspace changeset, branch name and wkCoInfo are passed to BrExTreeBuilder as
        /// given.
        /// </summary>
        public BrExTree GetExplorerTree(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            FilterCollection filters,
            DisplayOptions options,
            long workspaceChangesetId,
            string workspaceBranch,
            BrExWorkspaceCheckoutInfo wkCoInfo)
        {
            List<RepositorySpec> repSpecs = new List<RepositorySpec>();
            repSpecs.Add(repInfo.GetRepSpec());

            // The start is computed first. For a relative since-date it writes the resolved
            // absolute date back into options.DateFilter.StartDate, which changes the caller's
            // options.
            long startDateTimeTicks = GetStartDateTimeInTicks(options == null ? null : options.DateFilter, repInfo);
            long endDateTimeTicks = GetEndDateTimeInTicks(options == null ? null : options.DateFilter);

            // Only one repository spec is passed: the one for repInfo. IncludeHidden is used only
            // when options exist and ask for hidden branches.
            BrExData data = BrExDataBuilder.GetBrExData(repInfo, repSpecs,
                startDateTimeTicks, endDateTimeTicks,
                options != null && options.ShowHiddenBranches ?
                    BranchExplorerOptions.IncludeHidden :
                    BranchExplorerOptions.None);

            ReplicationSourceSelection replicationSource = new ReplicationSourceSelection(repInfo);

            // The mount point is resolved again here because this overload can be called directly.
            // Only its Mount is used, to fetch pending merge links.
            MountPointWithPath mount = CmConnection.Get().GetWorkspaceTreeHandler().
                GetMountPointFromRep(wkInfo, repInfo);

            return BrExTreeBuilder.Build(
                repInfo,
                data,
                workspaceChangesetId,
                workspaceBranch,
                wkCoInfo,
                GetPendingMergeLinks(wkInfo, mount.Mount),
                replicationSource,
                filters);
        }

        /// <summary>
        /// Asks the item handler for branch explorer data from DEFAULT_START_DATETIME_TICKS with
        /// the -1 end bound, without hidden branches, then reports success through the notifier.
        /// </summary>
        public void GetExplorerDataSet(RepositoryInfo repInfo)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);
            long startDateTime = DEFAULT_START_DATETIME_TICKS;
            long endDateTime = DEFAULT_END_DATETIME;

            itemHandler.GetBranchExplorer(repInfo.Id, startDateTime, endDateTime, BranchExplorerOptions.None);

            this.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.CommandFinishedSuccesfully));
        }

        /// <summary>
        /// treefile must hold a tree in the format WriteExplorerTree produces. The layout uses
        /// default DisplayOptions, and true asks for a layout meant to be serialized.
        /// </summary>
        public void SerializeLayoutToFile(RepositoryInfo repInfo, string treefile, string filename)
        {
            BrExTree explorerTree = ReadExplorerTree(treefile);

            BrExLayout layout = GetLayoutFromExplorerTree(repInfo, explorerTree, new DisplayOptions(), true);

            WriteExplorerLayout(layout, filename);
        }

        /// <summary>
        /// Writes a tree built with no filters and null options, which means default dates and no
        /// hidden branches, and with no forced checkout state.
        /// </summary>
        public void GetExplorerTree(
            WorkspaceInfo wkInfo, RepositoryInfo repInfo, string filename)
        {
            BrExTree explorerTree = GetExplorerTree(wkInfo, repInfo, new FilterCollection(), null, false);

            WriteExplorerTree(explorerTree, filename);
        }

        List<PendingMergeLink> GetPendingMergeLinks(WorkspaceInfo wkInfo, MountPoint mount)
        {
            var operationsHandler = CmConnection.Get().GetOperationsHandler();
            return operationsHandler.GetAllPendingMergeLinks(wkInfo, mount);
        }

        /// <summary>
        /// -1 is the "no changeset" value. Temporary workspaces skip the lookup, and any exception
        /// is logged as a warning and turned into -1.
        /// </summary>
        long GetLoadedChangeset(
            IWorkspaceTreeHandler treeHandler, WorkspaceInfo wkInfo, MountPointWithPath mount)
        {
            if (wkInfo.IsTemporary)
                return -1;

            try
            {
                return treeHandler.GetLoadedChangeset(wkInfo, mount);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Unable to get working changeset: {0}", ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// First uses the branch the tree handler reports directly. Otherwise it works back from
        /// the loaded changeset id to the changeset info and then to the branch by its BranchId.
        /// Each step that finds nothing logs a warning and returns null.
        /// </summary>
        BranchInfo GetWorkingBranch(
            IWorkspaceTreeHandler treeHandler, WorkspaceInfo wkInfo, MountPointWithPath mountPoint)
        {
            BranchInfo result = treeHandler.TryGetWorkingBranch(wkInfo, mountPoint);

            if (result != null)
                return result;

            long csetId = treeHandler.GetLoadedChangeset(wkInfo, mountPoint);
            if (csetId == -1)
            {
                mLog.Warn("Unable to get working branch, current changeset was -1");
                return null;
            }

            // The repository for the changeset and branch lookups comes from the workspace's
            // ClientPath, not from mountPoint.
            RepositoryInfo repInfo = treeHandler.GetRepositoryFromPath(wkInfo, wkInfo.ClientPath);

            ChangesetInfo csetInfo = CmConnection.Get().GetItemHandler(repInfo.Server).
                                        GetChangesetInfo(repInfo.Id, csetId);
            if (csetInfo == null)
            {
                mLog.WarnFormat("Unable to get working branch, changeset cs:{0}@{1} not found",
                    csetId, repInfo.GetRepSpec());
                return null;
            }

            result = CmConnection.Get().GetBranchHandler(repInfo.Server).GetBranchInfo(
                    repInfo.Id, csetInfo.BranchId);

            if (result == null)
            {
                mLog.WarnFormat("Unable to get working branch with ID {0} in repo '{1}'",
                    csetInfo.BranchId, repInfo.GetRepSpec());
            }

            return result;
        }

        /// <summary>
        /// FileMode.Create replaces any existing file. The Unicode encoding must match
        /// ReadExplorerTree. The elapsed time is logged in finally, so it is written even when
        /// serialization throws.
        /// </summary>
        void WriteExplorerTree(BrExTree explorerTree, string filename)
        {
            int startTime = System.Environment.TickCount;

            try
            {
                PlasticBinaryWriter writer = new PlasticBinaryWriter(
                    System.IO.File.Open(filename, System.IO.FileMode.Create),
                    System.Text.Encoding.Unicode);

                BrExTreeSerializer serializer = new BrExTreeSerializer();

                serializer.Serialize(explorerTree, writer);

                writer.CloseFile();
            }
            finally
            {
                mLog.DebugFormat("Time serializing the explorer tree: {0}ms", System.Environment.TickCount - startTime);
            }
        }

        /// <summary>
        /// Mirrors WriteExplorerTree with the same Unicode encoding and serializer. The using block
        /// closes the stream whether Deserialize returns or throws.
        /// </summary>
        BrExTree ReadExplorerTree(string filename)
        {
            int startTime = System.Environment.TickCount;
            try
            {
                using (System.IO.Stream stream = System.IO.File.OpenRead(filename))
                {
                    PlasticBinaryReader reader = new PlasticBinaryReader(
                        stream,
                        System.Text.Encoding.Unicode);

                    BrExTreeSerializer serializer = new BrExTreeSerializer();

                    return serializer.Deserialize(reader);
                }
            }
            finally
            {
                mLog.DebugFormat("Time deserializing the explorer tree: {0}ms", System.Environment.TickCount - startTime);
            }
        }

        /// <summary>
        /// The inner finally closes the LayoutPrinter even if serialization fails, and the outer
        /// one logs the elapsed time. The layout's own Size is given to the serializer.
        /// </summary>
        void WriteExplorerLayout(BrExLayout explorerLayout, string filename)
        {
            int startTime = System.Environment.TickCount;

            try
            {
                LayoutPrinter layoutPrinter = new LayoutPrinter(filename);

                try
                {
                    SerializedExplorerLayout serializer = new SerializedExplorerLayout(
                        explorerLayout, explorerLayout.Size);

                    serializer.Serialize(layoutPrinter);
                }
                finally
                {
                    layoutPrinter.Close();
                }
            }
            finally
            {
                mLog.DebugFormat("Time serializing the Branch Explorer layout: {0}ms", System.Environment.TickCount - startTime);
            }
        }

        /// <summary>
        /// There are three cases. No filter gives the fixed default start. AGivenDate uses
        /// StartDate as it is. Any other SinceTimeType is resolved by CalculateSinceTime against
        /// the newest changeset's date and stored back into dateFilter.StartDate.
        /// </summary>
        long GetStartDateTimeInTicks(DateFilter dateFilter, RepositoryInfo repInfo)
        {
            if (dateFilter == null)
            {
                return DEFAULT_START_DATETIME_TICKS;
            }

            if (dateFilter.SinceTimeType == SinceTimeType.AGivenDate)
            {
                return dateFilter.StartDate.Ticks;
            }

            DateTime lastChangeset = GetLastChangesetDate(repInfo);
            dateFilter.StartDate = CalculateSinceTime.Calculate(
                dateFilter.SinceTimeType, lastChangeset, dateFilter.StartDate);

            return dateFilter.StartDate.Ticks;
        }

        /// <summary>
        /// -1 (DEFAULT_END_DATETIME) stands for "no end bound" and is used when there is no filter
        /// or the end date is disabled.
        /// </summary>
        long GetEndDateTimeInTicks(DateFilter dateFilter)
        {
            if ((dateFilter == null) || !dateFilter.EndDateEnabled)
            {
                return DEFAULT_END_DATETIME;
            }

            return dateFilter.EndDate.Ticks;
        }

        /// <summary>
        /// Finds the newest changeset with a sorted query limited to one row. A CmException with
        /// key FIND_SORTING_PAGINATION_NOT_SUPPORTED falls back to the default start; any other
        /// CmException propagates.
        /// </summary>
        DateTime GetLastChangesetDate(RepositoryInfo repInfo)
        {
            BaseCommandsImpl baseCmd = new BaseCommandsImpl();
            QueryResult result;

            try
            {
                result = baseCmd.FindQuery(
                    repInfo, "find changeset order by date desc limit 1", null);
            }
            catch (CmException e)
            {
                if (e.KeyMessage == "FIND_SORTING_PAGINATION_NOT_SUPPORTED")
                    return DEFAULT_START_DATETIME;

                throw;
            }

            // An empty result also falls back to the default start, so a relative since-date is
            // then computed from that fixed date.
            if (result == null || result.Result == null || result.Result.Length == 0 || result.Result[0] == null || result.Result[0].Count == 0)
                return DEFAULT_START_DATETIME;

            // The first row's first value is cast to ChangesetInfo, and its local timestamp
            // becomes the reference date for CalculateSinceTime.
            return ((ChangesetInfo)result.Result[0][0]).LocalTimeStamp;
        }

        static readonly ILog mLog = LogManager.GetLogger("BranchExplorer");

        /// <summary>
        /// The default start uses Local kind. Its ticks are the start bound whenever no date filter
        /// applies.
        /// </summary>
        static readonly DateTime DEFAULT_START_DATETIME = new DateTime(
            1999, 1, 1, 0, 0, 0, DateTimeKind.Local);
        static readonly long DEFAULT_START_DATETIME_TICKS = DEFAULT_START_DATETIME.Ticks;
        static readonly long DEFAULT_END_DATETIME = -1;
    }
}//BaseCommands
