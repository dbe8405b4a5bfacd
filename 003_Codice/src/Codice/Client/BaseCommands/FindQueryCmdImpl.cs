/*
 * Runs textual find queries against one or more repositories and returns the raw result list for
 * each repository. A query is parsed with the custom date format. Its target repositories come
 * from its repositories clause or, without one, from the workspace selector. Semantic resolution
 * then binds specs and user ids per repository, and the item handler runs the query on that
 * repository's server. In a QueryResult, RepInfos[i] pairs with Result[i]. The instance overloads
 * pass the stored workspace and date format to the static core.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.BaseCommands.Find;

namespace Codice.Client.BaseCommands
{
    public class FindQueryCmdImpl : CmdImpl
    {
        /// <summary>
        /// Leaves the workspace, notifier and date format null. With no workspace, a query without
        /// a repositories clause fails with FIND_NEED_REPOSITORIES.
        /// </summary>
        public FindQueryCmdImpl() : this(null, null, null)
        {
        }

        public FindQueryCmdImpl(
            WorkspaceInfo wkInfo,
            ICmdNotifier notifier,
            string dateformat) : base(notifier)
        {
            mWkInfo = wkInfo;
            mCustomDateFormat = dateformat;
        }

        public QueryResult[] FindQuery(
            string[] stringQueries,
            IUnityOrgResolver unityOrgResolver)
        {
            // Gives one result per query string, in the same order. An exception from any query
            // aborts the whole batch.
            var results = new QueryResult[stringQueries.Length];
            for (int i = 0; i < stringQueries.Length; i++)
            {
                string queryObjectName;
                // The query's object name is thrown away here; only the static overload hands it
                // back.
                results[i] = FindQuery(
                    mWkInfo,
                    stringQueries[i],
                    mCustomDateFormat,
                    unityOrgResolver,
                    out queryObjectName);
            }
            return results;
        }

        public QueryResult FindQuery(
            string stringQuery,
            IUnityOrgResolver unityOrgResolver)
        {
            string queryObjectName;
            return FindQuery(
                mWkInfo,
                stringQuery,
                mCustomDateFormat,
                unityOrgResolver,
                out queryObjectName);
        }

        public QueryResult FindQuery(
            RepositoryInfo repInfo,
            string stringQuery,
            IUnityOrgResolver unityOrgResolver)
        {
            // Targets exactly the given repository, and the query's repositories clause is not
            // consulted. Unlike RunQueries, a semantic error here propagates unchanged.
            Query query = FindQueryParser.Parse(
                stringQuery, mCustomDateFormat, unityOrgResolver);

            QueryResult result = new QueryResult();
            result.ObjectType = query.ObjectType;
            result.RepInfos = new RepositoryInfo[] { repInfo };
            result.Result = new IList[]
            {
                RunQuery(repInfo, query, stringQuery, unityOrgResolver)
            };

            return result;
        }
        
        public static QueryResult FindQuery(
            WorkspaceInfo wkInfo,
            string stringQuery,
            string customDateFormat,
            IUnityOrgResolver unityOrgResolver,
            out string queryObjectName)
        {
            Query query = FindQueryParser.Parse(
                stringQuery, customDateFormat, unityOrgResolver);
            
            // The object name comes from the parsed query and is returned to the caller alongside
            // the results.
            queryObjectName = query.ObjectName;

            QueryResult result = new QueryResult();
            result.ObjectType = query.ObjectType;
            // The repositories are resolved before any query runs, so RepInfos and Result stay
            // index-aligned.
            result.RepInfos = GetRepInfosFromQuery(wkInfo, query, unityOrgResolver);
            result.Result = RunQueries(
                result.RepInfos, query, stringQuery, unityOrgResolver);

            return result;
        }

        static IList RunQuery(
            RepositoryInfo repInfo,
            Query query,
            string stringQuery,
            IUnityOrgResolver unityOrgResolver)
        {
            // The resolvers are bound to this repository and its server, so specs and user ids
            // written in the query are resolved against it before execution.
            var specGenerator = new FindSpecGenerator(repInfo);
            var specResolver = new FindSpecResolver(repInfo);
            var seidResolver = new FindSeidResolver(repInfo.Server);

            QuerySemanticManager.DoResolutionBasedInRepositoryInfo(
                query,
                stringQuery,
                specGenerator,
                specResolver,
                seidResolver,
                unityOrgResolver);

            return LaunchQueryForRepository(repInfo, query);
        }

        static IList[] RunQueries(
            RepositoryInfo[] repInfos,
            Query query, string stringQuery,
            IUnityOrgResolver unityOrgResolver)
        {
            var results = new IList[repInfos.Length];
            int numSemanticErrors = 0;
            CmException firstException = null;

            for (int i = 0; i < repInfos.Length; i++)
            {
                RepositoryInfo repInfo = repInfos[i];

                // Fresh resolvers are built for each repository, but the same parsed Query object
                // is resolved and then run for each repository in turn.
                var specGenerator = new FindSpecGenerator(repInfo);
                var specResolver = new FindSpecResolver(repInfo);
                var seidResolver = new FindSeidResolver(repInfo.Server);

                try
                {
                    QuerySemanticManager.DoResolutionBasedInRepositoryInfo(
                        query,
                        stringQuery,
                        specGenerator,
                        specResolver,
                        seidResolver,
                        unityOrgResolver);
                }
                catch (CmException ex)
                {
                    // With a single target repository, the semantic error is rethrown at once.
                    if (repInfos.Length == 1)
                        throw ex;

                    // With several repositories, the first error is kept and the failing
                    // repository gets an empty list. Example with three repositories: if the
                    // second fails, results are [list0, empty, list2] and nothing is thrown. If
                    // all three fail, the first error is thrown.
                    if (firstException == null)
                        firstException = ex;

                    numSemanticErrors++;
                    results[i] = new System.Collections.IList[0];
                    continue;
                }

                results[i] = LaunchQueryForRepository(repInfos[i], query);
            }

            // Only fail if all the queries returned semantic errors.
            if (numSemanticErrors == repInfos.Length)
            {
                throw firstException;
            }

            return results;
        }

        static RepositoryInfo[] GetRepInfosFromQuery(
            WorkspaceInfo wkInfo,
            Query query,
            IUnityOrgResolver unityOrgResolver)
        {
            // Without a repositories clause, the query falls back to the repositories in the
            // workspace selector. That needs a workspace, so without one the call throws.
            if (query.Repositories == null || query.Repositories.Count == 0)
            {
                if (wkInfo == null)
                {
                    throw new CmClientException("FIND_NEED_REPOSITORIES");
                }

                return GetCurrentRepositoriesInSelector(wkInfo);
            }

            List<RepositoryInfo> repInfos = new List<RepositoryInfo>();

            IServerHandler queryHandler = CmConnection.Get().GetServerHandler();

            // The full repository list is fetched lazily, at most once per call. It is shared with
            // AddRepositoryFromSpecOrName by ref so that neither path fetches it again.
            IList allRepositories = null;

            foreach (string rep in query.Repositories)
            {
                // Entries containing '*' or '?' are treated as patterns over repository names. Any
                // other entry is tried as a spec or an exact name.
                if (rep.IndexOf('*') >= 0 || rep.IndexOf('?') >= 0)
                {
                    if (allRepositories == null)
                        allRepositories = queryHandler.GetAllRepositories(true);
                    AddMatchingRepositories(rep, allRepositories, repInfos);
                }
                else
                    AddRepositoryFromSpecOrName(
                        rep,
                        ref allRepositories,
                        queryHandler,
                        repInfos,
                        unityOrgResolver);
            }

            // Repositories keep the order in which they were first added, and duplicates are
            // dropped.
            return repInfos.ToArray();
        }

        static void AddRepositoryFromSpecOrName(
            string rep,
            ref IList knownRepositories,
            IServerHandler serverHandler,
            List<RepositoryInfo> repInfos,
            IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator specGenerator = new SpecGenerator();
            SpecResolver specResolver = new SpecResolver();

            // The entry is first read as a repository spec. When no spec is produced, it falls
            // back to an exact, case-sensitive comparison with the names in the full repository
            // list.
            RepositorySpec repSpec = specGenerator.GenRepositorySpec(
                false, rep, unityOrgResolver);

            RepositoryInfo repInfo = null;

            if (repSpec != null)
            {
                repInfo = specResolver.GetRepInfo(repSpec);
            }
            else
            {
                if (knownRepositories == null)
                    knownRepositories = serverHandler.GetAllRepositories(true);
                foreach (RepositoryInfo knownRep in knownRepositories)
                {
                    if (rep == knownRep.Name)
                    {
                        repInfo = knownRep;
                        break;
                    }
                }
            }

            // An entry that matches neither as a spec nor as a name aborts the lookup with
            // REP_NOT_FOUND, carrying the text as given.
            if (repInfo == null)
                throw new CmException("REP_NOT_FOUND", rep);

            // List.Contains skips a repository already added by an earlier name or pattern.
            if (repInfos.Contains(repInfo))
                return;

            repInfos.Add(repInfo);
        }

        static void AddMatchingRepositories(
            string rep,
            IList knownRepositories,
            List<RepositoryInfo> repInfos)
        {
            CaseInsensitiveRegExpMatcher matcher =
                new CaseInsensitiveRegExpMatcher(rep);

            foreach (RepositoryInfo knownRepository in knownRepositories)
            {
                if (!matcher.Matches(knownRepository.Name))
                    continue;

                if (repInfos.Contains(knownRepository))
                    continue;

                repInfos.Add(knownRepository);
            }

            // The check is on the whole accumulated list. A pattern that matches nothing therefore
            // does not throw when earlier entries already added repositories.
            if (repInfos.Count == 0)
                throw new CmException("REP_NOT_MATCHED", rep);
        }

        static IList LaunchQueryForRepository(
            RepositoryInfo repInfo, Query query)
        {
            // Runs on the repository's own server. The shape of the returned object depends on the
            // queried object type, so it is normalized next.
            object queryResult = CmConnection.Get().GetItemHandler(
                repInfo.Server).ExecuteSimpleQuery(repInfo.Id, query);

            return ExtractListFromFindResult(queryResult);
        }

        /// <summary>
        /// Revision lists pass through unchanged. Changeset and marker array wrappers are unwrapped
        /// to their Data. Any other IList is returned as is. A null input, or any other type, gives
        /// null.
        /// </summary>
        static IList ExtractListFromFindResult(object list)
        {
            if (list == null)
                return null;

            List<RevisionInfo> revList = list as List<RevisionInfo>;
            if (revList != null)
                return revList;

            if (list is ChangesetExtendedInfoArray)
                return ((ChangesetExtendedInfoArray)list).Data;

            if (list is MarkerExtendedInfoArray)
                return ((MarkerExtendedInfoArray)list).Data;

            if (list is ArrayList)
                return (ArrayList)list;

            if (list is IList)
                return (IList)list;

            return null;
        }

        /// <summary>
        /// Reads the workspace selector and returns one RepositoryInfo per repository selector, in
        /// selector order.
        /// </summary>
        public static RepositoryInfo[] GetCurrentRepositoriesInSelector(
            WorkspaceInfo wkInfo)
        {
            ISelectorHandler selHandler =
                CmConnection.Get().GetSelectorHandler();

            Codice.CM.Common.Selectors.WorkspaceSelector selector =
                selHandler.GetSelector(wkInfo, false);

            if (selector == null)
            {
                // A workspace without a selector cannot name any repository, so the call fails
                // with the workspace path in the message.
                throw new CmException("MSG_NO_SELECTOR", wkInfo.ClientPath);
            }

            List<RepositoryInfo> repInfos = new List<RepositoryInfo>();
            foreach (Codice.CM.Common.Selectors.RepositorySelector repSel in
                     selector.Selectors)
            {
                RepositoryInfo repInfo =
                    selHandler.GetSelectorRepository(repSel.name);

                // A repository named by the selector but not resolved aborts the whole lookup. The
                // selector name is converted to a display form for the message.
                if (repInfo == null)
                    throw new CmException("NO_CONTACT_REP_IN_SELECTOR",
                        GetSelectorRepositoryForDisplay.FromSelectorName(repSel.name));

                repInfos.Add(repInfo);
            }

            return repInfos.ToArray();
        }

        public const string REPOSITORY_CLAUSE = "on repository";
        public const string REPOSITORIES_CLAUSE = "on repositories";

        readonly string mCustomDateFormat;
        readonly WorkspaceInfo mWkInfo;
    }
}
