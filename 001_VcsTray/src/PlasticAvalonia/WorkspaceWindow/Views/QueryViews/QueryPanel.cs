/*
 * Builds an Avalonia panel with a query drop-down text box, an Execute button, and Reset, Clear
 * history and Set-as-default buttons. The panel starts hidden. Queries are stored per workspace
 * and view type through ViewQueryStorer, and the drop-down's items are refilled from that store
 * after each change. mCurrentQuery holds the last accepted query and is exposed as QueryValue.
 * Enter, Execute and a successful reset all call Refresh on the view. The text is kept starting
 * with mBeginningQuery. BuildComponents attaches handlers through EventExceptionsCatcher, and
 * Dispose detaches them.
 */
using Avalonia.Controls;
using Avalonia.Threading;

using AppUiFramework;
using static AppUiFramework.ControlBuilder;
using AppUiFramework.Controls;
using AppUiFramework.Exceptions;
using AppUiFramework.Threading;

using PlasticGui;
using PlasticGui.WorkspaceWindow.QueryViews;

using Codice.CM.Common;
using Avalonia;
using Avalonia.Layout;
using static PlasticGui.PlasticLocalization;

namespace PlasticAvalonia.WorkspaceWindow.Views.QueryViews
{
    internal class QueryPanel : StackPanel, IQueryPanel
    {
        internal DropDownTextBox Query { get { return mQueryDropDownTextBox; } }
        internal Button ClearHistoryButton { get { return mClearHistoryButton; } }
        internal Button ExecuteButton { get { return mExecuteButton; } }
        internal Button ResetQueryButton { get { return mResetQueryButton; } }

        public string QueryValue { get { return mCurrentQuery; } }
        internal string BeginningQuery { get { return mBeginningQuery; } }

        /// <summary>
        /// BuildComponents runs here, so the text box and buttons exist before any other method is
        /// called. mCurrentQuery is still empty at this point, so the text box starts blank.
        /// </summary>
        internal QueryPanel(
            WorkspaceInfo wkInfo,
            IRefreshableView view,
            ViewType viewType,
            string beginningQuery)
        {
            mWkInfo = wkInfo;
            mViewRefresher = view;
            mViewType = viewType;
            mBeginningQuery = beginningQuery;

            BuildComponents();
            IsVisible = false;
        }

        void IQueryPanel.LoadQuery(string customQuery)
        {
            LoadQuery(customQuery);
        }

        /// <summary>
        /// Only the required prefix changes. The current text is not checked against it until the
        /// next text change.
        /// </summary>
        public void UpdateBeginningQuery(string beginningQuery)
        {
            mBeginningQuery = beginningQuery;
        }

        /// <summary>
        /// Detaches the six handlers attached in CreateQueryPanel and CreateButtonsPanel, one for
        /// each Set call.
        /// </summary>
        internal void Dispose()
        {
            mEventExceptionsCatcher.UnsetClickEvent(
                mExecuteButton, ExecuteButton_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mResetQueryButton, ResetQueryButton_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mClearHistoryButton, ClearQueryHistoryButton_Click);
            mEventExceptionsCatcher.UnsetClickEvent(
                mSetAsDefaultQueryButton, SetDefaultQueryButton_Click);

            mEventExceptionsCatcher.UnsetObservableTextProperty(
                mQueryDropDownTextBox, Query_TextChanged);
            mEventExceptionsCatcher.UnsetKeyDownEvent(
                mQueryDropDownTextBox, Query_KeyDown);
        }

        internal void Show()
        {
            IsVisible = true;
        }

        internal void ChangeVisibility()
        {
            IsVisible = !IsVisible;
        }

        internal void LoadDefaultQuery()
        {
            LoadQuery(GetDefaultQuery(mWkInfo, mViewType));
        }

        /// <summary>
        /// A query that is not yet among the drop-down items is stored first and the history is
        /// reloaded, so it gets an index. For example, a new query gives -1, then AddQuery runs,
        /// the history reloads, and the second lookup finds its position.
        /// </summary>
        internal void LoadQuery(string customQuery)
        {
            int customQueryIndex = mQueryDropDownTextBox.IndexOfItem(customQuery);

            if (customQueryIndex == -1)
            {
                ViewQueryStorer.Get(mWkInfo).AddQuery(
                    mViewType, customQuery);
                ReloadQueryHistory();
                customQueryIndex = mQueryDropDownTextBox.IndexOfItem(customQuery);
            }

            // This is set before the text, so a later UpdateQuery sees the text as equal to
            // mCurrentQuery and does not store it again.
            mCurrentQuery = customQuery;

            mQueryDropDownTextBox.DropDown.SelectedIndex = customQueryIndex;

            SetDropDownTextBoxText(mQueryDropDownTextBox, customQuery);
        }

        internal void ReloadQueryHistory()
        {
            mQueryDropDownTextBox.FillItems(GetQueriesOrderedByDate(
                mWkInfo, mViewType));
        }

        /// <summary>
        /// Replaces the drop-down items with one entry and leaves the stored history unchanged.
        /// </summary>
        internal void ReloadQueryHistory(string customQuery)
        {
            string[] queryHistory = new string[] { customQuery };

            mQueryDropDownTextBox.FillItems(queryHistory);
        }

        /// <summary>
        /// Commits typed text. Empty text or text equal to mCurrentQuery changes nothing. Otherwise
        /// the text is stored and the history is reloaded so it shows up.
        /// </summary>
        internal void UpdateQuery()
        {
            if (string.IsNullOrEmpty(mQueryDropDownTextBox.Text))
                return;

            if (mCurrentQuery.Equals(mQueryDropDownTextBox.Text))
                return;

            mCurrentQuery = mQueryDropDownTextBox.Text;

            ViewQueryStorer.Get(mWkInfo).AddQuery(
                mViewType, mCurrentQuery);

            ReloadQueryHistory();
        }

        /// <summary>
        /// If an edit removes the required prefix, the beginning query is loaded again. For
        /// example, with prefix "find revision" and text edited to "revision", the text reverts.
        /// This is posted through the dispatcher instead of changing the text inside its own change
        /// notification. An empty prefix never triggers it.
        /// </summary>
        void Query_TextChanged(string text)
        {
            if (text.StartsWith(mBeginningQuery))
                return;

            PlasticDispatcher.InvokeAsync(() => LoadQuery(mBeginningQuery));
        }

        void Query_KeyDown(object sender, Avalonia.Input.KeyEventArgs keyEvent)
        {
            if (!KeyboardEvents.IsEnterPressed(keyEvent))
                return;

            // Marking the event handled keeps the text box from also acting on Enter.
            keyEvent.Handled = true;

            mViewRefresher.Refresh();
        }

        void ExecuteButton_Click(object sender, System.EventArgs e)
        {
            mViewRefresher.Refresh();
        }

        void ResetQueryButton_Click(object sender, System.EventArgs e)
        {
            // An empty or null default means there is nothing to load, so no reload and no refresh
            // happen.
            string defaultQuery = ViewQueryStorer.Get(mWkInfo).Reset(mViewType);

            if (string.IsNullOrEmpty(defaultQuery))
                return;

            // The history is reloaded before LoadQuery, so the default is normally already an item
            // and gets selected without being added again.
            ReloadQueryHistory();
            LoadQuery(defaultQuery);

            mViewRefresher.Refresh();
        }

        void ClearQueryHistoryButton_Click(object sender, System.EventArgs e)
        {
            ViewQueryStorer.Get(mWkInfo).ClearHistory(mViewType);

            ReloadQueryHistory();
        }

        void SetDefaultQueryButton_Click(object sender, System.EventArgs e)
        {
            // Stores the text box contents as they are, even if that text was never executed.
            ViewQueryStorer.Get(mWkInfo).SetDefaultQuery(
                mViewType, mQueryDropDownTextBox.Text);
        }

        /// <summary>
        /// On the UI thread the text is set at once. Otherwise it is posted, so the text updates
        /// after this method returns.
        /// </summary>
        static void SetDropDownTextBoxText(
            DropDownTextBox queryDropDownTextBox,
            string customQuery)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                SetDropDownTextBoxTextInternal(queryDropDownTextBox, customQuery);
                return;
            }

            PlasticDispatcher.InvokeAsync(
                () => SetDropDownTextBoxTextInternal(queryDropDownTextBox, customQuery));
        }

        static void SetDropDownTextBoxTextInternal(
            DropDownTextBox queryDropDownTextBox,
            string customQuery)
        {
            queryDropDownTextBox.Text = customQuery;
            // The caret goes to the end so typing continues after the loaded query.
            queryDropDownTextBox.CaretIndex = customQuery.Length;
        }

        static string[] GetQueriesOrderedByDate(
            WorkspaceInfo wkInfo,
            ViewType viewType)
        {
            string[] queries = ViewQueryStorer.Get(wkInfo).GetQueriesOrderedByDate(
                viewType);

            // When nothing is stored, the drop-down still shows the default query as its only
            // item.
            if (queries.Length == 0)
                return new string[] { GetDefaultQuery(wkInfo, viewType) };

            // A blank first entry is replaced with the default inside the returned array.
            if (string.IsNullOrEmpty(queries[0]))
                queries[0] = GetDefaultQuery(wkInfo, viewType);

            return queries;
        }

        static string GetDefaultQuery(
            WorkspaceInfo wkInfo,
            ViewType viewType)
        {
            return ViewQueryStorer.Get(wkInfo).GetDefaultQuery(viewType);
        }

        void BuildComponents()
        {
            Margin = new Thickness(5, 0, 5, 5);

            // The query row comes first and the buttons row sits under it, offset by a top margin
            // of 5.
            Panel bottomPanel = CreateQueryPanel();
            Panel buttonsPanel = CreateButtonsPanel();

            buttonsPanel.Margin = new Thickness(0, 5, 0, 0);

            Children.Add(bottomPanel);
            Children.Add(buttonsPanel);
        }

        Panel CreateQueryPanel()
        {
            TextBlock queryLabel = TextBlocks.CreateTextBlock(
                GetString(PlasticLocalization.Name.LblQuery));

            mQueryDropDownTextBox = TextBoxes.CreateDropDownTextBox(
                mCurrentQuery, new ContextMenu());

            mEventExceptionsCatcher.SetObservableTextProperty(
                mQueryDropDownTextBox, Query_TextChanged);
            mEventExceptionsCatcher.SetKeyDownEvent(
                mQueryDropDownTextBox, Query_KeyDown);

            mExecuteButton = Buttons.CreatePrimaryButton(
                GetString(PlasticLocalization.Name.LblExecute));
            mEventExceptionsCatcher.SetClickEvent(
                mExecuteButton, ExecuteButton_Click);

            return EntriesPacker.CreateEntriesHPanel(
                QUERY_LABEL_LEFT_MARGIN,
                queryLabel,
                mQueryDropDownTextBox,
                mExecuteButton);
        }

        Panel CreateButtonsPanel()
        {
            mResetQueryButton = Buttons.CreateButton(
                GetString(PlasticLocalization.Name.ResetDefaultQuery));
            mEventExceptionsCatcher.SetClickEvent(
                mResetQueryButton, ResetQueryButton_Click);

            mClearHistoryButton = Buttons.CreateButton(
                GetString(PlasticLocalization.Name.ClearQueryHistory));
            mEventExceptionsCatcher.SetClickEvent(
                mClearHistoryButton, ClearQueryHistoryButton_Click);

            mSetAsDefaultQueryButton = Buttons.CreateButton(
                GetString(PlasticLocalization.Name.SetAsDefaultQuery));
            mEventExceptionsCatcher.SetClickEvent(
                mSetAsDefaultQueryButton, SetDefaultQueryButton_Click);

            return EntriesPacker.CreateEntryHPanel(
                QUERY_LABEL_LEFT_MARGIN,
                EntriesPacker.CreateLeftAlignedButtonsPanel(
                    mResetQueryButton,
                    mClearHistoryButton,
                    mSetAsDefaultQueryButton));
        }

        /// <summary>
        /// Both rows use this left margin, so the buttons line up under the text box rather than
        /// under the label.
        /// </summary>
        const int QUERY_LABEL_LEFT_MARGIN = 40;

        /// <summary>
        /// This is the prefix that Query_TextChanged enforces on the text box.
        /// </summary>
        string mBeginningQuery;
        DropDownTextBox mQueryDropDownTextBox;
        Button mExecuteButton;
        Button mResetQueryButton;
        Button mClearHistoryButton;
        Button mSetAsDefaultQueryButton;

        /// <summary>
        /// Starting empty instead of null lets UpdateQuery call Equals before any query has been
        /// loaded.
        /// </summary>
        string mCurrentQuery = string.Empty;

        readonly WorkspaceInfo mWkInfo;

        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();

        readonly IRefreshableView mViewRefresher;
        readonly ViewType mViewType;
    }
}
