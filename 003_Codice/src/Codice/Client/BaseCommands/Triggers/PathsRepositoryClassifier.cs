/*
 * Splits a list of workspace paths into groups keyed by the repository that owns each path. The
 * workspace root and each xlinked subtree are treated as repository roots. GetPathsByRepository
 * first builds a map from local root path to repository spec using the workspace tree handler.
 * With only one root, the whole list goes to the workspace repository. With more roots, each path
 * goes to the first root in reversed sort order that contains it. Xlink server names are
 * normalized while the map is built, so different aliases of one server become one name.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Triggers;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Triggers
{
    public static class PathsRepositoryClassifier
    {
        /// <summary>
        /// Returns null when there are no paths or the root repository can't be resolved. With a
        /// single root, every path is assigned to the workspace repository without testing
        /// containment.
        /// </summary>
        public static Dictionary<RepositorySpec, IList<string>> GetPathsByRepository(
            WorkspaceInfo wkInfo,
            IList<string> paths)
        {
            if (paths == null || paths.Count == 0)
                return null;

            Dictionary<string, RepositorySpec> repositoriesByRootPath =
                GetRepositoriesByRootPath(wkInfo);

            if (repositoriesByRootPath == null || repositoriesByRootPath.Count == 0)
                return null;

            // Only xlinks add roots beyond the client path, so in that case each path has to be
            // matched against the roots.
            if (repositoriesByRootPath.Count > 1)
                return GetPathsByRepository(paths, repositoriesByRootPath);

            return GetPathsForUniqueRepository(paths, wkInfo,
                repositoriesByRootPath);
        }

        static RepositoryInfo GetRootRepository(
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler treeHandler)
        {
            return treeHandler.GetRepositoryFromPath(
                wkInfo, wkInfo.ClientPath);
        }

        static WorkspaceXlinkList GetXlinks(
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler treeHandler)
        {
            return treeHandler.GetWorkspaceXlinks(wkInfo);
        }

        /// <summary>
        /// Maps the client path to the workspace repository, then adds one entry per xlink. Returns
        /// null when the root repository is not found. Dictionary.Add throws if two xlinks resolve
        /// to the same local path.
        /// </summary>
        static Dictionary<string, RepositorySpec> GetRepositoriesByRootPath(
            WorkspaceInfo wkInfo)
        {
            IWorkspaceTreeHandler treeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            RepositoryInfo repInfo =
                GetRootRepository(wkInfo, treeHandler);

            if (repInfo == null)
                return null;

            Dictionary<string, RepositorySpec> repositoriesByRootPath =
                new Dictionary<string, RepositorySpec>();

            // This key is the same string GetPathsForUniqueRepository looks up later, so the two
            // must stay in step.
            repositoriesByRootPath.Add(
                wkInfo.ClientPath, repInfo.GetRepSpec());

            WorkspaceXlinkList xlinkList = GetXlinks(wkInfo, treeHandler);

            if (xlinkList == null || xlinkList.IsEmpty())
                return repositoriesByRootPath;

            Dictionary<string, string> serversByAlias =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Seeded with the root repository's server, so an xlink that names another alias of
            // that server resolves to the root's server string.
            IList<string> uniqueServers = new List<string>();
            uniqueServers.Add(repInfo.Server);
            serversByAlias.Add(repInfo.Server, repInfo.Server);

            foreach (WorkspaceXlink xlink in xlinkList.GetXLinksList())
            {
                RepositorySpec xlinkRepSpec = GetNormalizedRepSpec(
                    xlink.RepSpec, serversByAlias, uniqueServers);

                // Xlink paths are repository paths. They are converted to local paths under the
                // client path with the platform separator, so the keys match the form of the input
                // paths.
                repositoriesByRootPath.Add(
                    WorkspacePath.GetWorkspacePathFromCmPath(
                        wkInfo.ClientPath, xlink.Path, Path.DirectorySeparatorChar),
                    xlinkRepSpec);
            }

            return repositoriesByRootPath;
        }

        /// <summary>
        /// A cached alias returns at once. Otherwise ServerLocator is asked whether the alias is
        /// the same as each known server. If none matches, the alias itself becomes a new known
        /// server. Either way the alias is cached, so after alias B is found to match known server
        /// A, later xlinks naming B resolve to A without asking ServerLocator again.
        /// </summary>
        static RepositorySpec GetNormalizedRepSpec(
            RepositorySpec repSpec,
            Dictionary<string,string> serversByAlias,
            IList<string> uniqueServers)
        {
            string resolvedServer;
            if (serversByAlias.TryGetValue(repSpec.Server, out resolvedServer))
            {
                return RepositorySpec.BuildFromNameAndResolvedServer(
                    repSpec.Name, resolvedServer);
            }

            resolvedServer = FindServer(repSpec.Server, uniqueServers);
            if (string.IsNullOrEmpty(resolvedServer))
            {
                resolvedServer = repSpec.Server;
                uniqueServers.Add(repSpec.Server);
            }

            serversByAlias.Add(repSpec.Server, resolvedServer);

            return RepositorySpec.BuildFromNameAndResolvedServer(
                repSpec.Name, resolvedServer);
        }

        /// <summary>
        /// Returns the first server that ServerLocator reports as the same as the alias, or null
        /// when none matches, which includes an empty list.
        /// </summary>
        static string FindServer(string alias, ICollection<string> servers)
        {
            foreach (string server in servers)
            {
                if (ServerLocator.Get().AreSameServer(alias, server))
                    return server;
            }

            return null;
        }

        static Dictionary<RepositorySpec, IList<string>> GetPathsByRepository(
            IList<string> paths,
            Dictionary<string, RepositorySpec> repositoriesByRootPath)
        {
            Dictionary<RepositorySpec, IList<string>> pathsByRepository =
                new Dictionary<RepositorySpec, IList<string>>(
                    new NormalizedRepositorySpecComparer());

            // Roots are tried in the reverse of the path sorter's order, and the first one that
            // contains a path decides its repository.
            List<string> rootPaths = new List<string>(repositoriesByRootPath.Keys);
            rootPaths.Sort(PathHelper.GetPathSorter());
            rootPaths.Reverse();

            foreach (string path in paths)
            {
                RepositorySpec repSpec =
                    GetRepositoriesByRootPath(
                        path,
                        rootPaths,
                        repositoriesByRootPath);

                // Paths outside every root are left out of the result.
                if (repSpec == null)
                    continue;

                IList<string> repPaths;
                // Lists are created on first use. Specs that are equal under the comparer share
                // one list.
                if (!pathsByRepository.TryGetValue(repSpec, out repPaths))
                {
                    repPaths = new List<string>();
                    pathsByRepository.Add(repSpec, repPaths);
                }

                repPaths.Add(path);
            }

            return pathsByRepository;
        }

        /// <summary>
        /// Returns the spec of the first root in the given order that contains the path, or null
        /// when none does.
        /// </summary>
        static RepositorySpec GetRepositoriesByRootPath(
            string path,
            List<string> rootPaths,
            Dictionary<string, RepositorySpec> repositoriesByRootPath)
        {
            foreach (string rootPath in rootPaths)
            {
                if (!PathHelper.IsContainedOn(path, rootPath))
                    continue;

                RepositorySpec repSpec;
                if (!repositoriesByRootPath.TryGetValue(rootPath, out repSpec))
                    continue;

                return repSpec;
            }

            return null;
        }

        /// <summary>
        /// The caller's own list object becomes the value for the root spec. Returns null if the
        /// client path key is missing.
        /// </summary>
        static Dictionary<RepositorySpec, IList<string>> GetPathsForUniqueRepository(
            IList<string> paths,
            WorkspaceInfo wkInfo,
            Dictionary<string, RepositorySpec> repositoriesByRootPath)
        {
            RepositorySpec repSpec;
            if (!repositoriesByRootPath.TryGetValue(wkInfo.ClientPath, out repSpec))
                return null;

            Dictionary<RepositorySpec, IList<string>> pathsByRepository =
                new Dictionary<RepositorySpec, IList<string>>(
                    new NormalizedRepositorySpecComparer());

            pathsByRepository.Add(repSpec, paths);
            return pathsByRepository;
        }

        /// <summary>
        /// Two specs are equal when their servers match ignoring case and their names match
        /// exactly.
        /// </summary>
        class NormalizedRepositorySpecComparer : IEqualityComparer<RepositorySpec>
        {
            public bool Equals(RepositorySpec x, RepositorySpec y)
            {
                return x.Server.Equals(y.Server, StringComparison.OrdinalIgnoreCase) &&
                    x.Name.Equals(y.Name, StringComparison.Ordinal);
            }

            public int GetHashCode(RepositorySpec x)
            {
                return x.GetHashCode();
            }
        }
    }
}
