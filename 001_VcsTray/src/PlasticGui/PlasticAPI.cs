/*
 * Implements IPlasticAPI by passing each call to the handlers of the connection object that
 * CmConnection.Get() returns, fetched again on every call. It uses repository, workspace, security
 * and selector handlers, plus the organization cache and resolver. Most methods pass the server
 * name and the result straight through. GetAllRepositories builds a new list, can drop deleted
 * repositories, and tags each one with the server it was asked for. GetUserName is the only member
 * that catches exceptions.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace PlasticGui
{
    /// <summary>
    /// IPlasticAPI on top of the client's connection to its servers (CmConnection).
    /// </summary>
    public class PlasticAPI : IPlasticAPI
    {
        string IPlasticAPI.GetUserName(string server, SEID seid)
        {
            try
            {
                // When the lookup throws, the SEID's raw data is returned in place of a name, so a
                // caller gets text instead of an exception.
                return UserInfo.Get().GetNameFromSeidOnServer(server, seid);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Cannot resolve the user name of '{0}': {1}", seid.Data, ex.Message);
                return seid.Data;
            }
        }

        string IPlasticAPI.ResolveServerFromUserInput(string server)
        {
            return ResolveServer.FromUserInput(server, CmConnection.Get().UnityOrgResolver);
        }

        RepositorySpec IPlasticAPI.GetRepositorySpec(WorkspaceInfo wkInfo)
        {
            // Reads the workspace's selector first, then asks the same handler which repository
            // that selector targets.
            Codice.Client.Commands.ISelectorHandler selectorHandler =
                CmConnection.Get().GetSelectorHandler();

            return selectorHandler.GetTargetRepSpec(selectorHandler.GetSelector(wkInfo, false));
        }

        /// <summary>
        /// The repositories of the server, each tagged with the server it was listed from.
        /// </summary>
        IList<RepositoryInfo> IPlasticAPI.GetAllRepositories(string server, bool filterDeleted)
        {
            List<RepositoryInfo> result = new List<RepositoryInfo>();

            RepositoryInfo[] repositories =
                CmConnection.Get().GetRepositoryHandler(server).GetRepositoryList(RepositoryType.VCS);

            // When the handler returns null, the result is an empty list, not null, so callers can
            // loop over it without a check.
            if (repositories == null)
                return result;

            foreach (RepositoryInfo repository in repositories)
            {
                // Deleted repositories are skipped only when filterDeleted is true; otherwise
                // every listed repository is returned.
                if (filterDeleted && RepositoryInfo.IsDeleted(repository))
                    continue;

                repository.SetExplicitResolvedServer(server);
                result.Add(repository);
            }

            return result;
        }

        WorkspaceInfo[] IPlasticAPI.GetAllWorkspacesArray()
        {
            return CmConnection.Get().GetWorkspaceHandler().GetWorkspaceList();
        }

        bool IPlasticAPI.CheckServerConnection(string server)
        {
            return CmConnection.Get().GetRepositoryHandler(server).CheckConnection();
        }

        void IPlasticAPI.SaveToken(string server, string user, string token, string seidData)
        {
            CmConnection.Get().SaveAccessToken(server, user, token, seidData);
        }

        void IPlasticAPI.AddOrganizationSlugs(IList<string> genesisOrgIds, IList<string> slugs)
        {
            CmConnection.Get().UnityOrgCache.AddEntries(genesisOrgIds, slugs);
        }

        RepositoryInfo IPlasticAPI.GetRepositoryInfo(string server, string repositoryName)
        {
            return CmConnection.Get().GetRepositoryHandler(server).GetRepositoryInfo(repositoryName);
        }

        SecurityMember[] IPlasticAPI.GetUsers(string server, string pattern)
        {
            return CmConnection.Get().GetSecurityHandler(server).GetUsers(pattern);
        }

        SEID IPlasticAPI.GetSEIDFromName(string server, string name, bool isGroup)
        {
            return CmConnection.Get().GetSecurityHandler(server).GetSEIDFromName(name, isGroup);
        }

        static readonly ILog mLog = LogManager.GetLogger("PlasticAPI");
    }
}
