namespace PlasticGui.WorkspaceWindow.QueryViews
{
    /// <summary>
    /// The query box of a view, which a caller can fill with a query of its own.
    /// </summary>
    public interface IQueryPanel
    {
        void LoadQuery(string customQuery);
    }
}
