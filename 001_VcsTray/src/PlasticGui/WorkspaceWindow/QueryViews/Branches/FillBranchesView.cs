using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Common.Threading;
using Codice.CM.Common;
using Codice.CM.WorkspaceServer;

using AppUiFramework.DataGrid.Tree;

using PlasticGui.Help;

namespace PlasticGui.WorkspaceWindow.QueryViews.Branches
{
    /// <summary>
    /// Runs the branches query and fills the tree with the branches found: as a flat list, or as
    /// a tree where each branch hangs from the branch its name is under ("/main/task" under
    /// "/main"). The filter and the query come from the view.
    /// </summary>
    public class FillBranchesView
    {
        public enum ViewMode
        {
            List,
            Tree
        }

        /// <summary>
        /// guiHelp and guiHelpEvents serve the help tips of the workspace window's branches view;
        /// this fill shows none. wkInfo, when given, is the workspace whose working branch is
        /// shown and whose repositories are searched when the query names none.
        /// </summary>
        public FillBranchesView(
            WorkspaceInfo wkInfo,
            GuiHelp guiHelp,
            GuiHelpEvents guiHelpEvents,
            IUnityOrgResolver unityOrgResolver,
            IGetFilter getFilter,
            IGetQueryText getQueryText,
            string customDateFormat)
        {
            mWkInfo = wkInfo;
            mUnityOrgResolver = unityOrgResolver;
            mGetFilter = getFilter;
            mGetQueryText = getQueryText;
            mCustomDateFormat = customDateFormat;
        }

        public BranchInfo GetWorkingBranch()
        {
            return mWorkingBranch;
        }

        /// <summary>
        /// repInfo, when given, is the only repository searched. The branches to select are
        /// selected once the tree is filled, and afterFillAction runs then. clearFilter empties
        /// the view's filter first.
        /// </summary>
        public void FillView(
            PlasticTree<BranchTreeNode> tree,
            IProgressControls progressControls,
            RepositoryInfo repInfo,
            BranchInfo branchToSelect,
            List<PlasticTreeNode> nodesToSelect,
            Action afterFillAction,
            ViewMode viewMode,
            bool clearFilter)
        {
            if (clearFilter)
                mGetFilter.Clear();

            progressControls.ShowProgress(
                PlasticLocalization.GetString(PlasticLocalization.Name.LoadingBranches));

            string query = mGetQueryText.Get();
            List<BranchTreeNode> branches = null;
            BranchInfo workingBranch = null;

            IThreadWaiter waiter = ThreadWaiter.GetWaiter();
            waiter.Execute(
                () =>
                {
                    FindQueryCmdImpl findQuery = new FindQueryCmdImpl(
                        mWkInfo, null, mCustomDateFormat);

                    branches = GetBranches(repInfo == null ?
                        findQuery.FindQuery(query, mUnityOrgResolver) :
                        findQuery.FindQuery(repInfo, query, mUnityOrgResolver));

                    if (mWkInfo != null)
                        workingBranch = WorkspaceTreeHandler.Get().TryGetWorkingBranch(
                            mWkInfo, mWkInfo.ClientPath);
                },
                () =>
                {
                    progressControls.HideProgress();

                    if (waiter.Exception != null)
                    {
                        progressControls.ShowError(
                            ExceptionsHandler.GetCorrectExceptionMessage(waiter.Exception));
                        return;
                    }

                    mBranches = branches;
                    mWorkingBranch = workingBranch;

                    SwitchViewMode(tree, viewMode, nodesToSelect ?? new List<PlasticTreeNode>());

                    if (branchToSelect != null)
                        tree.SelectNodes(new List<PlasticTreeNode>
                            { new BranchTreeNode(branchToSelect, null) });

                    if (afterFillAction != null)
                        afterFillAction();
                });
        }

        /// <summary>
        /// Shows the branches of the last fill in the given mode, keeping the selection.
        /// </summary>
        public void SwitchViewMode(
            PlasticTree<BranchTreeNode> tree,
            ViewMode viewMode,
            List<PlasticTreeNode> selection)
        {
            tree.Filter(mGetFilter.Get());
            tree.Fill(BuildNodes(mBranches, viewMode));
            tree.SelectNodes(selection);
        }

        internal static List<BranchTreeNode> BuildNodes(
            List<BranchTreeNode> branches, ViewMode viewMode)
        {
            List<BranchTreeNode> result = new List<BranchTreeNode>();
            Dictionary<string, BranchTreeNode> nodesByName = new Dictionary<string, BranchTreeNode>();

            foreach (BranchTreeNode branch in branches)
            {
                BranchTreeNode node = new BranchTreeNode(branch.BranchInfo, branch.RepSpec);
                nodesByName[GetKey(node.RepSpec, node.BranchInfo.Name)] = node;
            }

            foreach (BranchTreeNode node in nodesByName.Values)
            {
                BranchTreeNode parent;
                if (viewMode == ViewMode.Tree && nodesByName.TryGetValue(
                        GetKey(node.RepSpec, GetParentName(node.BranchInfo.Name)), out parent))
                {
                    parent.Children.Add(node);
                    continue;
                }

                result.Add(node);
            }

            return result;
        }

        static List<BranchTreeNode> GetBranches(QueryResult queryResult)
        {
            List<BranchTreeNode> result = new List<BranchTreeNode>();

            for (int i = 0; i < queryResult.Result.Length; i++)
            {
                RepositorySpec repSpec = queryResult.RepInfos[i].GetRepSpec();

                foreach (object branch in queryResult.Result[i])
                    result.Add(new BranchTreeNode((BranchInfo)branch, repSpec));
            }

            return result;
        }

        static string GetParentName(string branchName)
        {
            int separatorIndex = branchName.LastIndexOf('/');
            return separatorIndex <= 0 ? string.Empty : branchName.Substring(0, separatorIndex);
        }

        static string GetKey(RepositorySpec repSpec, string branchName)
        {
            return repSpec + "#" + branchName;
        }

        List<BranchTreeNode> mBranches = new List<BranchTreeNode>();
        BranchInfo mWorkingBranch;

        readonly WorkspaceInfo mWkInfo;
        readonly IUnityOrgResolver mUnityOrgResolver;
        readonly IGetFilter mGetFilter;
        readonly IGetQueryText mGetQueryText;
        readonly string mCustomDateFormat;
    }
}
