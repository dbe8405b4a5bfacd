using System.Collections.Generic;

using Codice.CM.Common;

namespace PlasticGui
{
    /// <summary>
    /// What the GUI asks of the client core: user names, servers, workspaces' repositories and
    /// connection checks.
    /// </summary>
    public interface IPlasticAPI
    {
        /// <summary>
        /// The name of the user on the server, or the raw identity when it cannot be resolved.
        /// </summary>
        string GetUserName(string server, SEID seid);

        string ResolveServerFromUserInput(string server);

        RepositorySpec GetRepositorySpec(WorkspaceInfo wkInfo);

        IList<RepositoryInfo> GetAllRepositories(string server, bool filterDeleted);

        WorkspaceInfo[] GetAllWorkspacesArray();

        bool CheckServerConnection(string server);

        void SaveToken(string server, string user, string token, string seidData);

        /// <summary>
        /// Remembers which organization id each slug names, pair by pair.
        /// </summary>
        void AddOrganizationSlugs(IList<string> genesisOrgIds, IList<string> slugs);

        RepositoryInfo GetRepositoryInfo(string server, string repositoryName);

        /// <summary>
        /// The users of the server whose names match the pattern (empty: all of them).
        /// </summary>
        SecurityMember[] GetUsers(string server, string pattern);

        SEID GetSEIDFromName(string server, string name, bool isGroup);
    }
}
