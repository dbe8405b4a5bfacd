/*
 * Checks ViewQueryStorer over one temporary file shared by two workspace paths. Query history is
 * kept per view and per workspace. Adding a query again moves it to the front instead of
 * duplicating it. Resetting a view's default query returns the built-in query and makes it the
 * default again.
 */
using System.IO;

using PlasticGui;
using PlasticGui.WorkspaceWindow.QueryViews;
using Xunit;

namespace Codice.Tests.Tray
{
    public class ViewQueryStorerTests
    {
        [Fact]
        public void HistoryIsMostRecentFirstPerWorkspaceAndDefaultResetsToBuiltIn()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                ViewQueryStorer storer = new ViewQueryStorer("/wk1", file);
                storer.AddQuery(ViewType.Changesets, "q1");
                storer.AddQuery(ViewType.Changesets, "q2");
                // Adding q1 again makes it the newest entry without keeping a second copy.
                storer.AddQuery(ViewType.Changesets, "q1");
                // A second storer on the same file under another workspace; its query must not
                // appear in the history of /wk1.
                new ViewQueryStorer("/wk2", file).AddQuery(ViewType.Changesets, "other");

                Assert.Equal(new[] { "q1", "q2" }, storer.GetQueriesOrderedByDate(ViewType.Changesets));

                storer.SetDefaultQuery(ViewType.Changesets, "q2");
                Assert.Equal("q2", storer.GetDefaultQuery(ViewType.Changesets));
                // Reset returns the built-in query and also makes it the default again, as the
                // next assertion shows.
                Assert.Equal("find changesets", storer.Reset(ViewType.Changesets));
                Assert.Equal("find changesets", storer.GetDefaultQuery(ViewType.Changesets));

                // Clearing the history empties the list for the view without touching the default
                // query.
                storer.ClearHistory(ViewType.Changesets);
                Assert.Empty(storer.GetQueriesOrderedByDate(ViewType.Changesets));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
