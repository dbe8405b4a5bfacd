using Codice.CM.Common;

namespace PlasticGui.WorkspaceWindow.QueryViews
{
    /// <summary>
    /// The repository a query view shows.
    /// </summary>
    public interface IGetRepositorySpec
    {
        RepositorySpec Get();
    }
}
