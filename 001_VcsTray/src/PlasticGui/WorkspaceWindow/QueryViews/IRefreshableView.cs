/*
 * Lets a caller ask a view to reload what it shows.
 */
namespace PlasticGui.WorkspaceWindow.QueryViews
{
    public interface IRefreshableView
    {
        void Refresh();
    }
}
