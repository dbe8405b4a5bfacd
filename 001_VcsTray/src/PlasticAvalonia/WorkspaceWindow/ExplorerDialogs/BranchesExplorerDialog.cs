/*
 * Shows a modal dialog that lists branches in a tree table and returns the ones the user picks.
 * There are two ways to open it: awaited asynchronously for a single branch, or blocking for
 * several branches in a workspace. The constructor builds the tree, the view-mode panel, the
 * filter box and the refresh, OK and Cancel buttons, then has FillBranchesView fill the tree. The
 * dialog hands itself to that view and serves the filter and query through IGetFilter and
 * IGetQueryText. OK stays disabled until a row is selected, and OK or a double-tap closes the
 * dialog; the caller reads the selection before Dispose unhooks the handlers and disposes the
 * child controls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Controls.Selection;
using Avalonia.Interactivity;
using Avalonia.Layout;

using AvaloniaEdit.Utils;

using AppUiFramework;
using static AppUiFramework.ControlBuilder;
using AppUiFramework.Exceptions;
using AppUiFramework.DataGrid;
using AppUiFramework.DataGrid.Tree;

using PlasticGui;
using PlasticGui.WorkspaceWindow.QueryViews;
using PlasticGui.WorkspaceWindow.QueryViews.Branches;

using Codice.CM.Common;
using Codice.Client.Common.Threading;

using PlasticAvalonia.Ui;
using PlasticAvalonia.WorkspaceWindow.Views.QueryViews.Branches;

namespace PlasticAvalonia.WorkspaceWindow.ExplorerDialogs
{
    /// <summary>
    /// BranchesViewModePanel is built with this dialog, and the ISwitchViewMode.To implementation
    /// below refills the tree in whatever mode the panel asks for.
    /// </summary>
    internal class BranchesExplorerDialog: 
        PlasticDialog,
        IGetFilter, 
        IGetQueryText, 
        BranchesViewModePanel.ISwitchViewMode,
        IDisposable
    {
        /// <summary>
        /// Single-selection variant. Returns the first element of the selected list, or null when
        /// the dialog ends without Ok or RunDialogAsync caught an exception.
        /// </summary>
        internal static async Task<BranchInfo> AskForBranchAsync(
            Window window,
            string query,
            PlasticGui.Help.GuiHelpEvents guiHelpEvents)
        {
            List<BranchInfo> result = await RunDialogAsync(
                window,
                null,
                query,
                false,
                guiHelpEvents);

            return result == null ? null : result[0];
        }

        /// <summary>
        /// Multi-selection, blocking variant tied to a workspace. It returns null unless the dialog
        /// ends with Ok. Unlike the async path there is no catch here, so exceptions reach the
        /// caller.
        /// </summary>
        internal static List<BranchInfo> AskForBranchesInWorkspace(
            Window window,
            WorkspaceInfo wkInfo,
            string query,
            PlasticGui.Help.GuiHelpEvents guiHelpEvents)
        {
            return RunDialog(
                window,
                wkInfo, 
                query,
                true,
                guiHelpEvents);
        }

        /// <summary>
        /// wkInfo is null when called from AskForBranchAsync. Any exception while building, showing
        /// or reading the dialog goes to ExceptionsHandler and becomes a null result.
        /// </summary>
        static async Task<List<BranchInfo>> RunDialogAsync(
            Window window,
            WorkspaceInfo wkInfo,
            string query,
            bool allowsMultipleSelection,
            PlasticGui.Help.GuiHelpEvents guiHelpEvents)
        {
            try
            {
                using (BranchesExplorerDialog dialog = new BranchesExplorerDialog(
                           wkInfo,
                           query,
                           allowsMultipleSelection,
                           guiHelpEvents))
                {
                    DialogResult dialogResult = await dialog.ShowDialog<DialogResult>(window);

                    if (dialogResult != DialogResult.Ok)
                        return null;

                    // The selection is read inside the using block because Dispose then disposes
                    // the tree. Every selected node is a BranchTreeNode, so the cast yields its
                    // BranchInfo.
                    return dialog.mBranchesTree.GetAllSelection().ConvertAll(
                        (b) => ((BranchTreeNode)b).BranchInfo);
                }
            }
            catch (Exception ex)
            {
                ExceptionsHandler.HandleException(ex);
                return null;
            }
        }

        static List<BranchInfo> RunDialog(
            Window window,
            WorkspaceInfo wkInfo,
            string query,
            bool allowsMultipleSelection,
            PlasticGui.Help.GuiHelpEvents guiHelpEvents)
        {
            using (BranchesExplorerDialog dialog = new BranchesExplorerDialog(
                       wkInfo,
                       query,
                       allowsMultipleSelection,
                       guiHelpEvents))
            {
                // ShowDialogSync blocks until the dialog closes, so the same read-before-dispose
                // order as the async path applies.
                DialogResult dialogResult = dialog.ShowDialogSync<DialogResult>(window);

                if (dialogResult != DialogResult.Ok)
                    return null;

                return dialog.mBranchesTree.GetAllSelection().ConvertAll(
                    (b) => ((BranchTreeNode)b).BranchInfo);
            }
        }

        internal Avalonia.Controls.TreeDataGrid Table { get { return mBranchesTree.Tree; } }
        internal Avalonia.Controls.Button RefreshButton { get { return mRefreshButton; } }
        internal Avalonia.Controls.Button OkButton { get { return mOkButton; } }
        internal Avalonia.Controls.Button CancelButton { get { return mCancelButton; } }

        BranchesExplorerDialog(
            WorkspaceInfo wkInfo,
            string query,
            bool allowsMultipleSelection,
            PlasticGui.Help.GuiHelpEvents guiHelpEvents)
        {
            Title = PlasticLocalization.GetString(PlasticLocalization.Name.BranchesSelectionWindowTitle);
            Width = DIALOG_WIDTH;

            // mQuery is set before FillBranchesView is created and before Refresh, so
            // IGetQueryText already has its value when the view is first filled.
            mQuery = query;

            // Both `this` arguments pass the dialog itself, which implements IGetFilter and
            // IGetQueryText.
            mFillBranchesView = new FillBranchesView(
                wkInfo,
                PlasticGui.Help.GuiHelp.ForPlastic(),
                guiHelpEvents,
                null,
                this,
                this,
                null);

            BuildComponents(
                allowsMultipleSelection,
                mFillBranchesView,
                out mBranchesTree,
                out mViewModePanel,
                out mFilterEntry,
                out mRefreshButton,
                out mOkButton,
                out mCancelButton,
                out mProgressControls);

            // Refresh runs last because it needs the tree, progress controls and view-mode panel
            // that BuildComponents assigns.
            Refresh();
        }

        /// <summary>
        /// Unhooks every handler registered through mEventExceptionsCatcher in BuildComponents and
        /// CreateButtonsArea, then disposes the filter entry, tree and view-mode panel. RunDialog
        /// and RunDialogAsync read the selection before this runs.
        /// </summary>
        void IDisposable.Dispose()
        {
            mEventExceptionsCatcher.UnsetClickEvent(mOkButton, OkButton_Click);
            mEventExceptionsCatcher.UnsetClickEvent(mCancelButton, CancelButton_Click);
            mEventExceptionsCatcher.UnsetClickEvent(mRefreshButton, RefreshButton_Click);
            mEventExceptionsCatcher.UnsetDoubleTappedEvent(mBranchesTree.Tree, BranchesTree_DoubleTapped);
            mEventExceptionsCatcher.UnsetSelectionChangedEvent(
                mBranchesTree.Tree.RowSelection,
                Selection_SelectionChanged);

            mFilterEntry.Dispose();
            mBranchesTree.Dispose();
            mViewModePanel.Dispose();
        }

        Filter IGetFilter.Get()
        {
            return mFilterEntry.GetFilter();
        }

        void IGetFilter.Clear()
        {
            mFilterEntry.ClearFilter();
        }

        string IGetQueryText.Get()
        {
            return mQuery;
        }

        void BranchesViewModePanel.ISwitchViewMode.To(FillBranchesView.ViewMode mode)
        {
            // Refills the tree in the new mode and passes the current selection along, then lets
            // the panel update itself against the tree.
            mFillBranchesView.SwitchViewMode(
                mBranchesTree,
                mode,
                mBranchesTree.GetAllSelection());

            mViewModePanel.OnViewModeChanged(mBranchesTree.Tree);
        }

        void RefreshButton_Click(object sender, EventArgs args)
        {
            Refresh();
        }

        void BranchesTree_DoubleTapped(object sender, RoutedEventArgs args)
        {
            // Routes the raw double-tap through ProcessDataGridEvent, with
            // OnBranchesTreeDoubleTapped as the action to run.
            ProcessDataGridEvent.DoubleTapped(
                mBranchesTree.Tree,
                OnBranchesTreeDoubleTapped,
                args);
        }

        void Selection_SelectionChanged(object sender, EventArgs e)
        {
             // Keeps OK enabled exactly when at least one row is selected;
             // OnBranchesTreeDoubleTapped relies on this state.
             mOkButton.IsEnabled = mBranchesTree.HasSelectedRows();
        }

        void OkButton_Click(object sender, EventArgs args)
        {
            Close(DialogResult.Ok);
        }

        void CancelButton_Click(object sender, EventArgs args)
        {
            Close(DialogResult.Cancel);
        }

        void OnBranchesTreeDoubleTapped()
        {
            // A double-tap closes the dialog only while OK is enabled, so accepting by double-tap
            // also needs a selected row.
            if (!mOkButton.IsEnabled)
                return;

            ((IPlasticDialogCloser)this).CloseDialog();
        }

        void Refresh()
        {
            // Fills the tree in the panel's current view mode and reports progress through
            // mProgressControls. It is used at construction and by the refresh button.
            mFillBranchesView.FillView(
                mBranchesTree,
                mProgressControls,
                null,
                null,
                null,
                null,
                mViewModePanel.ViewMode,
                false);
        }

        /// <summary>
        /// The out parameters are the dialog's readonly fields, so mViewModePanel is assigned only
        /// when CreateButtonsArea runs further down.
        /// </summary>
        void BuildComponents(
            bool allowsMultipleSelection,
            FillBranchesView fillBranchesView,
            out PlasticTree<BranchTreeNode> branchesTree,
            out BranchesViewModePanel viewModePanel,
            out FilterEntry filterEntry,
            out Button refreshButton,
            out Button okButton,
            out Button cancelButton,
            out IProgressControls progressControls)
        {
            SetTitle(PlasticLocalization.GetString(PlasticLocalization.Name.BranchesSelectionWindowTitle));
            SetExplanation(PlasticLocalization.GetString(PlasticLocalization.Name.BranchesSelectionExplanation));

            // The lambdas read mViewModePanel.ViewMode when rows are rendered or searched, not
            // now; mViewModePanel is still unassigned here. SelectionType follows
            // allowsMultipleSelection: Single for AskForBranchAsync, Multiple for
            // AskForBranchesInWorkspace.
            branchesTree = new PlasticTree<BranchTreeNode>(
                BranchesViewTreeDefinition.BuildColumns(false),
                BranchesViewTreeDefinition.BuildCellRenderFunction(
                    fillBranchesView.GetWorkingBranch,
                    () => mViewModePanel.ViewMode,
                    () => false),
                BranchesViewTreeDefinition.BuildSearchValueFunction(
                    () => mViewModePanel.ViewMode),
                null,
                null,
                null,
                new BranchesViewTreeDefinition.EqualityComparer(),
                BranchesViewTreeDefinition.BuildColumnComparers(),
                allowsMultipleSelection ? SelectionType.Multiple : SelectionType.Single,
                PlasticLocalization.GetString(PlasticLocalization.Name.NameTitle),
                true,
                "BranchesTable",
                new Avalonia.Thickness(0));
            branchesTree.Tree.Height = BRANCHES_TREE_HEIGHT;
            // Hides the expand toggles on the tree's rows.
            TreeDataGridProperties.SetAreExpandersVisible(branchesTree.Tree, false);

            mEventExceptionsCatcher.SetDoubleTappedEvent(branchesTree.Tree, BranchesTree_DoubleTapped);
            mEventExceptionsCatcher.SetSelectionChangedEvent(
                branchesTree.Tree.RowSelection,
                Selection_SelectionChanged);

            // The toolbar row sits above the tree in the dialog body.
            AddComponents(new Control[]
            {
                CreateButtonsArea(
                    branchesTree,
                    out viewModePanel,
                    out filterEntry,
                    out refreshButton),
                branchesTree.Tree
            });

            // The validation area on the left of the button row supplies the progress bar and
            // label that the progress controls use below.
            ValidationArea validationArea = new ValidationArea();
            AddLeftPanelInButtonsArea(validationArea);

            // OK starts disabled until Selection_SelectionChanged sees a selected row. IsDefault
            // lets Enter trigger OK, and IsCancel below lets Escape trigger Cancel.
            okButton = Buttons.CreatePrimaryButton(PlasticLocalization.GetString(
                PlasticLocalization.Name.LabelOk));
            okButton.IsEnabled = false;
            okButton.IsDefault = true;
            mEventExceptionsCatcher.SetClickEvent(okButton, OkButton_Click);

            cancelButton = Buttons.CreateButton(PlasticLocalization.GetString(
                PlasticLocalization.Name.LabelCancel));
            cancelButton.IsCancel = true;
            mEventExceptionsCatcher.SetClickEvent(cancelButton, CancelButton_Click);

            AddButtons(
                okButton,
                cancelButton,
                null);

            // Refresh reports through these progress controls. They get the validation area's
            // progress bar and label, plus the refresh button and the tree.
            progressControls = new ProgressControlsForDialogs(
                validationArea.Progress,
                validationArea.Label,
                new Control[]
                {
                    refreshButton,
                    branchesTree.Tree
                });
        }

        /// <summary>
        /// Lays out three columns: the refresh button in an auto-width left column, the view-mode
        /// panel centred in the stretching middle column, and the filter entry in an auto-width
        /// right column.
        /// </summary>
        Panel CreateButtonsArea(
            PlasticTree<BranchTreeNode> branchesTree,
            out BranchesViewModePanel viewModePanel,
            out FilterEntry filterEntry,
            out Button refreshButton)
        {
            Grid grid = new Grid();

            viewModePanel = new BranchesViewModePanel(this);
            viewModePanel.HorizontalAlignment = HorizontalAlignment.Center;
            // Syncs the new panel with the tree at once; To does the same after each mode switch.
            viewModePanel.OnViewModeChanged(branchesTree.Tree);

            filterEntry = new FilterEntry(
                branchesTree,
                this);

            refreshButton = Buttons.CreateButton(
                PlasticImages.GetImage(PlasticImages.Name.Refresh),
                PlasticLocalization.GetString(PlasticLocalization.Name.RefreshTooltip), REFRESH_BUTTON_WIDTH);

            mEventExceptionsCatcher.SetClickEvent(refreshButton, RefreshButton_Click);

            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Auto));
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Auto));

            Grid.SetColumn(refreshButton, 0);
            Grid.SetColumn(viewModePanel, 1);
            Grid.SetColumn(filterEntry, 2);

            grid.Children.Add(refreshButton);
            grid.Children.Add(viewModePanel);
            grid.Children.Add(filterEntry);

            return grid;
        }

        readonly PlasticTree<BranchTreeNode> mBranchesTree;
        readonly BranchesViewModePanel mViewModePanel;
        readonly FilterEntry mFilterEntry;
        readonly Button mRefreshButton;
        readonly Button mOkButton;
        readonly Button mCancelButton;

        readonly IProgressControls mProgressControls;
        readonly FillBranchesView mFillBranchesView;

        readonly string mQuery;

        /// <summary>
        /// Initialized with the field, before the constructor body, so BuildComponents and
        /// CreateButtonsArea can register handlers through it.
        /// </summary>
        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();

        const int DIALOG_WIDTH = 800;
        const int BRANCHES_TREE_HEIGHT = 300;
        const int REFRESH_BUTTON_WIDTH = 18;
    }
}
