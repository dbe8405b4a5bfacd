using Codice.CM.Common;

namespace Codice.CM.WorkspaceServer
{
    /// <summary>
    /// Shares one RevisionInfo per revision id and repository among the workspace trees read.
    /// </summary>
    public interface IWorkspaceRevisionInfoCache
    {
        bool TryGet(RepositorySpec repSpec, long revId, out RevisionInfo revInfo);
        RevisionInfo Add(RepositorySpec repSpec, RevisionInfo revInfo);
    }
}
