/*
 * Runs Avalonia UI code headlessly; the assembly attribute makes BuildAvaloniaApp the application
 * every [AvaloniaFact] in the assembly runs under. One test builds branch nodes as a list and as a
 * tree and fills a PlasticTree set up as the branches explorer dialog sets it up. It then filters,
 * selects a node by equality, and checks the rows and labels shown. The other opens the explorer
 * dialog on a repository no server answers and pumps the dispatcher until the refresh button is
 * enabled again. It then checks that an error text shows and that no branch is returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

using AppUiFramework.DataGrid;
using AppUiFramework.DataGrid.Tree;
using AppUiFramework.Theme;
using Codice.CM.Common;
using PlasticAvalonia.WorkspaceWindow.ExplorerDialogs;
using PlasticAvalonia.WorkspaceWindow.Views.QueryViews.Branches;
using PlasticGui;
using PlasticGui.Help;
using PlasticGui.WorkspaceWindow.QueryViews.Branches;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Codice.Tests.Tray.BranchesTreeTests))]

namespace Codice.Tests.Tray
{
    [Collection("GlobalState")]
    public class BranchesTreeTests
    {
        /// <summary>
        /// A bare Application on the headless platform is enough because each test creates its own
        /// windows.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp()
        {
            return AppBuilder.Configure<Application>()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions());
        }

        [AvaloniaFact]
        public void BranchesHangFromTheirParentAndTheFilterKeepsTheRowsAboveAMatch()
        {
            // Parents are found from the names: task1 hangs under /main and fix under task1, while
            // /other stands alone.
            List<BranchTreeNode> branches = new List<BranchTreeNode>
            {
                Branch(1, "/main"), Branch(2, "/main/task1"),
                Branch(3, "/main/task1/fix"), Branch(4, "/other")
            };

            // List mode gives one node per branch, so four.
            Assert.Equal(4, FillBranchesView.BuildNodes(
                branches, FillBranchesView.ViewMode.List).Count);

            // Tree mode returns only the roots; their order is not fixed, so it is sorted before
            // comparing.
            List<BranchTreeNode> roots = FillBranchesView.BuildNodes(
                branches, FillBranchesView.ViewMode.Tree);
            Assert.Equal(
                new[] { "/main", "/other" },
                roots.Select(n => n.BranchInfo.Name).OrderBy(n => n));

            // Built as the branches explorer dialog builds its tree.
            FillBranchesView.ViewMode mode = FillBranchesView.ViewMode.Tree;
            // The render and search functions read mode through lambdas, so they follow the local
            // variable's current value.
            PlasticTree<BranchTreeNode> tree = new PlasticTree<BranchTreeNode>(
                BranchesViewTreeDefinition.BuildColumns(false),
                BranchesViewTreeDefinition.BuildCellRenderFunction(
                    () => null, () => mode, () => false),
                BranchesViewTreeDefinition.BuildSearchValueFunction(() => mode),
                null,
                null,
                null,
                new BranchesViewTreeDefinition.EqualityComparer(),
                BranchesViewTreeDefinition.BuildColumnComparers(),
                SelectionType.Multiple,
                PlasticLocalization.GetString(PlasticLocalization.Name.NameTitle),
                true,
                "BranchesTable",
                new Thickness(0));

            // The theme is initialized before a window shows the tree.
            AppTheme.Initialize(false, TraceTimer.Create("Test"));
            Window window = new Window { Content = tree.Tree };
            window.Show();

            tree.Fill(roots);
            // Only /main/task1/fix matches "fix"; the filter keeps the rows above it, /main and
            // /main/task1, and drops /other.
            tree.Filter(new Filter("fix"));

            // A node of another fill stands for the same branch; the rows above it open.
            tree.SelectNodes(new List<PlasticTreeNode> { Branch(3, "/main/task1/fix") });
            // UpdateLayout makes the grid build its rows before they are counted: the match plus
            // its two ancestors.
            window.UpdateLayout();
            Assert.Equal(3, tree.Tree.Rows.Count);
            // As a tree, a row is named by the last part of its branch name.
            Assert.Contains(
                tree.Tree.GetVisualDescendants().OfType<TextBlock>(), (text) => text.Text == "fix");
            // The selection is found through BranchesViewTreeDefinition.EqualityComparer, since
            // the node passed in is not one that was filled.
            Assert.True(tree.HasSelectedRows());
            Assert.Equal(
                "/main/task1/fix",
                ((BranchTreeNode)tree.GetAllSelection().Single()).BranchInfo.Name);

            tree.Dispose();
            window.Close();
        }

        [AvaloniaFact]
        public async Task DialogShowsWhyTheQueryFailedAndGivesNoBranch()
        {
            // The theme is initialized here too, because either test may run first.
            AppTheme.Initialize(false, TraceTimer.Create("Test"));
            Window owner = new Window();
            owner.Show();

            // No server answers on port 1.
            Task<BranchInfo> chosen = BranchesExplorerDialog.AskForBranchAsync(
                owner, "find branch on repository 'rep@localhost:1'", new GuiHelpEvents());

            // RunJobs runs the queued UI work so the dialog is open and owned before it is looked
            // up.
            Dispatcher.UIThread.RunJobs();
            BranchesExplorerDialog dialog = (BranchesExplorerDialog)owner.OwnedWindows.Single();
            // Polls at most 1200 times with 50 ms waits, about 60 seconds, until refresh is
            // enabled again, which the test takes as the query having finished.
            for (int i = 0; i < 1200 && !dialog.RefreshButton.IsEnabled; i++)
            {
                await Task.Delay(50);
                Dispatcher.UIThread.RunJobs();
            }

            Assert.True(dialog.RefreshButton.IsEnabled);
            // With no branches loaded, OK stays disabled.
            Assert.False(dialog.OkButton.IsEnabled);
            // Some non-empty text must be drawn in the theme's error foreground color.
            Color errorColor = ((ISolidColorBrush)ThemeBrushes.GetBrush(
                ThemeBrushes.Name.ErrorForeground)).Color;
            Assert.Contains(dialog.GetVisualDescendants().OfType<TextBlock>(),
                (text) => !string.IsNullOrEmpty(text.Text) &&
                    (text.Foreground as ISolidColorBrush)?.Color == errorColor);

            // Closing the dialog must complete the pending task with null rather than a branch.
            dialog.Close();
            Assert.Null(await chosen);
        }

        static BranchTreeNode Branch(long id, string name)
        {
            BranchInfo branch = new BranchInfo(name);
            branch.Id = id;
            // The owner is set because the tree's columns are built with it shown.
            branch.Owner = new SEID("alice", false);
            return new BranchTreeNode(branch, RepositorySpec.Empty);
        }
    }
}
