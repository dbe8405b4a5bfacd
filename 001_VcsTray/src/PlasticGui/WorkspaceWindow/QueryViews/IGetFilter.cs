namespace PlasticGui.WorkspaceWindow.QueryViews
{
    /// <summary>
    /// The filter the user typed over a view's rows.
    /// </summary>
    public interface IGetFilter
    {
        Filter Get();
        void Clear();
    }
}
