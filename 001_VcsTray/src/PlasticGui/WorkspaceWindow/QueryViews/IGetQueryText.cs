/*
 * Supplies the query text a view runs, such as the branches query.
 */
namespace PlasticGui.WorkspaceWindow.QueryViews
{
    public interface IGetQueryText
    {
        string Get();
    }
}
