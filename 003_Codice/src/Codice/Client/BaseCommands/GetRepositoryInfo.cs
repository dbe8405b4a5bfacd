/*
 * Resolves a RepositoryInfo from either a workspace path or a repository spec string, throwing
 * CmException when nothing matches.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Specs.Generators;

namespace Codice.Client.BaseCommands
{
    public static class GetRepositoryInfo
    {
        public static bool TryFromPath(WorkspaceInfo wkInfo, string path, out RepositoryInfo repInfo)
        {
            repInfo = null;
            IWorkspaceTreeHandler workspaceTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            // Any failure while normalizing the path or looking it up is swallowed, so the method
            // returns false rather than throwing.
            try
            {
                path = Common.Platform.GetPath(path);

                repInfo = workspaceTreeHandler.GetRepositoryFromPath(wkInfo, path);
            }
            catch
            {
                //Catch all, not important for us at this point, just need to tell the user the path is wrong
            }

            return repInfo != null;
        }

        public static RepositoryInfo FromPath(WorkspaceInfo wkInfo, string path)
        {
            RepositoryInfo repInfo;
            if (TryFromPath(wkInfo, path, out repInfo))
                return repInfo;

            throw new CmException("COULDNT_GET_REPOSITORY_FROM_PATH", path);
        }

        internal static RepositoryInfo WithUnityOrgResolver(
            string repository,
            IUnityOrgResolver unityOrgResolver)
        {
            RepositorySpec repSpec = RepositorySpecGenerator.Parse(
                false, repository, null, unityOrgResolver);

            if (repSpec == null)
                throw new CmException("INCORRECT_REP_CLIENT_SPEC",
                    repository);

            // A spec that names a server is resolved directly through the spec resolver.
            if (repSpec.Server != null)
                return RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

            // Without a server, all repositories from the default server handler are scanned. The
            // first whose Name equals the spec name exactly, with case-sensitive comparison, is
            // returned. If none matches, REP_NOT_FOUND is thrown with the original string.
            List<RepositoryInfo> repInfos = CmConnection.Get().GetServerHandler().
                GetAllRepositories(true);

            foreach (RepositoryInfo repInfo in repInfos)
            {
                if (repInfo.Name == repSpec.Name)
                    return repInfo;
            }

            throw new CmException("REP_NOT_FOUND", repository);
        }
    }
}
