/*
 * Looks up repositories, workspaces, branches, changesets, labels and revisions through the base
 * commands. Most lookups turn a missing result into a typed not-found exception, so callers get an
 * object or an exception rather than null. Lookups of a path at a changeset, branch or label build
 * a spec string, parse it with a SpecGenerator and resolve it with a SpecResolver from the
 * injected factory. Label and shelve lookups chain these: a label's branch comes from its
 * changeset, and a shelve id is parsed as a shelve spec first.
 */
using System.Collections;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using static Codice.CM.Common.AttributeChecker;

namespace Codice.Client.Api
{
    public class ObjectInfoProvider
    {
        public ObjectInfoProvider(
            IBaseCommands baseCommands,
            ISpecResolverFactory specResolverFactory)
        {
            mBaseCommands = baseCommands;
            mSpecResolverFactory = specResolverFactory;
        }

        internal RepositoryInfo GetRepositoryInfo(string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mBaseCommands.GetRepositoryInfo(repName, unityOrgResolver);

            if (repInfo == null)
                throw new RepositoryNotFoundException(repName);

            return repInfo;
        }

        internal RepositoryInfo GetRepositoryInfoFromResolvedServer(string repName)
        {
            return GetRepositoryInfo(repName, null);
        }

        internal RepositoryInfo GetRepositoryInfo(RepositorySpec repSpec)
        {
            RepositoryInfo repInfo = mBaseCommands.GetRepositoryInfo(
                repSpec.Name, repSpec.Server);

            if (repInfo == null)
            {
                throw new RepositoryNotFoundException(repSpec.ToDisplayString());
            }

            // Stores the server named in the spec on the returned info before handing it back.
            repInfo.SetExplicitResolvedServer(repSpec.Server);
            return repInfo;
        }

        internal RepositoryInfo GetWorkspaceRepositoryInfo(WorkspaceInfo wkInfo)
        {
            // Unlike the other lookups, a null result is returned as is and not turned into an
            // exception.
            return mBaseCommands.GetRepositoryInfoFromPath(
                wkInfo, wkInfo.ClientPath);
        }

        internal WorkspaceInfo[] GetWorkspaceList()
        {
            WorkspaceInfo[] wkList = mBaseCommands.GetWorkspaceList();

            // A null list becomes an empty array, so callers can iterate without a null check.
            if (wkList == null)
                return new WorkspaceInfo[0];

            return wkList;
        }

        internal WorkspaceInfo GetWorkspaceInfo(string wkName)
        {
            foreach (WorkspaceInfo wkInfo in GetWorkspaceList())
            {
                // Null entries are skipped. Names compare exactly and case-sensitively, and the
                // first match wins.
                if (wkInfo == null)
                    continue;

                if (wkName == wkInfo.Name)
                    return wkInfo;
            }

            throw new WorkspaceNotFoundException(wkName);
        }

        internal BranchInfo GetBranchInfo(string branchFullName, RepositoryInfo repInfo)
        {
            // Only the last segment is checked for emptiness; the full name is what gets looked
            // up. For example, "/main/" has an empty last segment and fails before any server
            // call.
            string branchName = GetBranchName(branchFullName);

            if (string.IsNullOrEmpty(branchName))
                throw new BranchNotFoundException(branchFullName, repInfo.Name);

            BranchInfo result = mBaseCommands.GetBranch(branchFullName, repInfo);

            if (result == null)
                throw new BranchNotFoundException(branchFullName, repInfo.Name);

            return result;
        }

        internal BranchInfo GetLabelBranchInfo(MarkerInfo label, RepositoryInfo repInfo)
        {
            // A label points at a changeset, and the branch is found through that changeset's
            // BranchId.
            ChangesetInfo labelChangeset = GetChangesetInfo(label.Changeset, repInfo);

            if (labelChangeset == null)
                throw new ChangesetNotFoundException(label.Changeset, repInfo.Name);

            return GetBranchInfo(labelChangeset.BranchId, repInfo);
        }

        internal BranchInfo GetBranchInfo(long branchId, RepositoryInfo repInfo)
        {
            // A negative id is rejected before any server call. The exception text uses a "brid:"
            // prefix so it reads like a branch spec.
            if (branchId < 0)
                throw new BranchNotFoundException("brid:" + branchId, repInfo.Name);

            BranchInfo result = mBaseCommands.GetBranch(branchId, repInfo);

            if (result == null)
                throw new BranchNotFoundException("brid:" + branchId, repInfo.Name);

            return result;
        }

        internal ChangesetInfo GetChangesetInfo(long csetId, RepositoryInfo repInfo)
        {
            if (csetId < 0)
                throw new ChangesetNotFoundException(csetId, repInfo.Name);

            ChangesetInfo result = mBaseCommands.GetChangeset(csetId, repInfo);

            if (result == null)
                throw new ChangesetNotFoundException(csetId, repInfo.Name);

            return result;
        }

        internal ChangesetInfo GetChangesetInfoFromShelveSpec(RepositoryInfo repInfo, long shelvesetId)
        {
            // The numeric id becomes a spec such as "sh:12" so it can be parsed like user input.
            string shelveId = "sh:" + shelvesetId;
            ShelveSpec shelveSpec = GetShelveSpec.Get(shelveId, null);

            // A spec naming a different repository from repInfo is refused. A spec with no
            // repository is looked up in repInfo.
            if (shelveSpec.repSpec != null && !shelveSpec.repSpec.Equals(repInfo.GetRepSpec()))
                throw new CmException("CANT_RESTORE_IN_DIFFERENT_REP");

            return GetShelveInfoFromShelvesetId.Get(repInfo, shelveSpec.shNumber);
        }

        internal MarkerInfo GetLabelInfo(string labelName, RepositoryInfo repInfo)
        {
            // A null or empty name fails without a server call.
            if (string.IsNullOrEmpty(labelName))
                throw new LabelNotFoundException(labelName, repInfo.Name);

            MarkerInfo result = mBaseCommands.GetLabel(labelName, repInfo);

            if (result == null)
                throw new LabelNotFoundException(labelName, repInfo.Name);

            return result;
        }

        internal RevisionInfo GetRevisionInfo(long revId, RepositoryInfo repInfo)
        {
            RevisionInfo result = mBaseCommands.GetRevision(repInfo, revId);

            if (result == null)
                throw new RevisionNotFoundException(revId, repInfo.Name);

            return result;
        }

        internal RepositoryInfo GetDefaultWorkspaceRepository(WorkspaceInfo wkInfo)
        {
            IList repositories = mBaseCommands.GetRepositoriesFromWorkspace(wkInfo);

            // The first repository the workspace reports is taken as its default.
            if (repositories == null || repositories.Count == 0)
                throw new RepositoryNotFoundException(wkInfo.Name, wkInfo.ClientPath);

            return (RepositoryInfo)repositories[0];
        }

        internal ChangesetInfo GetBranchParentChangeset(BranchInfo brInfo, RepositoryInfo repInfo)
        {
            ChangesetInfo branchParentChangeset = mBaseCommands.GetBranchParentChangeset(
                brInfo.Id, repInfo);

            if (branchParentChangeset == null)
                throw new ParentChangesetNotFound(brInfo.Name, repInfo.Name);

            return branchParentChangeset;
        }

        internal RevisionInfo GetRevisionInfoFromCsetSpec(
            string path,
            long csetId,
            RepositoryInfo repInfo)
        {
            RevisionInfo result = GetRevisionFromSpec(
                string.Format("serverpath:{0}#cs:{1}@{2}", path, csetId, repInfo.GetRepSpec()),
                repInfo);

            if (result == null)
            {
                throw new ItemNotFoundException(
                    path, "changeset", csetId.ToString(), repInfo.Name);
            }

            return result;
        }

        internal RevisionInfo GetRevisionInfoFromBranchSpec(
            string path, string branchName, RepositoryInfo repInfo)
        {
            RevisionInfo result = GetRevisionFromSpec(
                string.Format("serverpath:{0}#br:{1}@{2}", path, branchName, repInfo.GetRepSpec()),
                repInfo);

            if (result == null)
                throw new ItemNotFoundException(path, "branch", branchName, repInfo.Name);

            return result;
        }

        internal RevisionInfo GetRevisionInfoFromLabelSpec(
            string path, string labelName, RepositoryInfo repInfo)
        {
            RevisionInfo result = GetRevisionFromSpec(
                string.Format("serverpath:{0}#lb:{1}@{2}", path, labelName, repInfo.GetRepSpec()),
                repInfo);

            if (result == null)
                throw new ItemNotFoundException(path, "label", labelName, repInfo.Name);

            return result;
        }

        RevisionInfo GetRevisionFromSpec(string spec, RepositoryInfo repInfo)
        {
            SpecGenerator specGenerator = new SpecGenerator(repInfo);

            BaseRevSpec revSpec = specGenerator.GenRevSpec(false, spec, null);

            // A spec that fails to parse yields null, which each caller turns into an
            // ItemNotFoundException.
            if (revSpec == null)
                return null;

            SpecResolver specResolver = mSpecResolverFactory.GetSpecResolver();

            // A resolved object that is not a revision also gives null.
            return specResolver.GetObjectInfoFromSpec(revSpec) as RevisionInfo;
        }

        /// <summary>
        /// Returns the text after the last slash. "/main/task1" gives "task1" and "main" gives
        /// "main", while "/main/", null and "" give an empty string.
        /// </summary>
        internal static string GetBranchName(string branchFullName)
        {
            if (string.IsNullOrEmpty(branchFullName))
                return string.Empty;

            int index = branchFullName.LastIndexOf("/");

            if (index < 0)
                return branchFullName;

            if (index == branchFullName.Length - 1)
                return string.Empty;

            return branchFullName.Substring(index + 1);
        }

        ISpecResolverFactory mSpecResolverFactory;

        IBaseCommands mBaseCommands;
    }
}
