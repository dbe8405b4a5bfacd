/*
 * Exposes repository, workspace, branch, label, changeset, revision and history operations as a
 * process-wide singleton. It turns names and API model objects into the client's info objects, and
 * turns results back into Api* model types. Init must run once before Get returns anything: it
 * loads client configuration, then localization from that configuration, then builds the base
 * commands implementation and the helpers that wrap it. Most read methods resolve the repository
 * through mObjectInfoProvider first and then query mBaseCommands. Long operations such as update,
 * switch, checkin, shelve and partial configure are handed to mActionExecutor with a watcher, and
 * their status is read from that watcher or later through GetOperationStatus; workspaces that
 * IsPartialWorkspace reports as partial take separate partial command paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections;

using Codice.Client.Api.Model;
using Codice.Client.Api.Operations;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Fileinfo;
using Codice.Client.BaseCommands.CheckIn;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Common;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Selectors;

using CheckinData = Codice.Client.Api.Model.CheckinData;

namespace Codice.Client.Api
{
    /// <summary>
    /// Every public method works through the collaborator fields below, so an instance is usable
    /// only once they are set; for the singleton that happens in InitBaseCommandsImpl, called from
    /// Init.
    /// </summary>
    public class BaseCommandsAPI : IBaseCommandsApi
    {
        /// <summary>
        /// Protected collaborators. InitBaseCommandsImpl assigns them in dependency order; a
        /// subclass built through the protected constructor never runs Init's steps, so it has to
        /// assign them itself before any method is called.
        /// </summary>
        protected IRevisionFormatterFactory mRevisionFormatterFactory;
        protected IBranchResolverFactory mBranchResolverFactory;
        protected ObjectInfoProvider mObjectInfoProvider;
        protected ContentDownloader mContentDownloader;
        protected IBaseCommands mBaseCommands;
        protected IActionExecutor mActionExecutor;
        protected IWorkspaceTreeHandler mWorkspaceTreeHandler;

        /// <summary>
        /// Configuration file path passed to Init and read only by InitConfiguration, where a null
        /// or empty value selects the default client configuration.
        /// </summary>
        string mClientConfFilePath;

        /// <summary>
        /// Returns null until Init has run once; afterwards it returns the same instance on every
        /// call.
        /// </summary>
        internal static BaseCommandsAPI Get() { return mInstance; }

        /// <summary>
        /// A second call returns immediately even when given a different path, so the configuration
        /// file chosen by the first call stays in effect for the process.
        /// </summary>
        internal static void Init(string clientConfFilePath)
        {
            if (mInstance != null)
                return;

            // mInstance is assigned before the three steps run. If one of them throws, later Init
            // calls return early and Get hands back the object as far as it got. Configuration
            // comes first because InitLocalization reads the language from ClientConfig, and the
            // base commands come last.
            mInstance = new BaseCommandsAPI(clientConfFilePath);
            mInstance.InitConfiguration();
            mInstance.InitLocalization();
            mInstance.InitBaseCommandsImpl();
        }

        /// <summary>
        /// Leaves every field unset and skips the Init steps; a derived class that uses it must
        /// assign the protected collaborators before calling any method.
        /// </summary>
        protected BaseCommandsAPI() { }

        /// <summary>
        /// Only stores the path; Init performs the initialization steps right after construction.
        /// </summary>
        BaseCommandsAPI(string clientConfFilePath)
        {
            mClientConfFilePath = clientConfFilePath;
        }

        /// <summary>
        /// Wraps each repository returned by GetAllRepositories(true) and skips null entries, so
        /// the list can be shorter than the source but never holds nulls.
        /// </summary>
        public List<ApiRepository> GetAllRepositories()
        {
            List<ApiRepository> reps = new List<ApiRepository>();

            foreach (RepositoryInfo rep in mBaseCommands.GetAllRepositories(true))
            {
                if (rep == null)
                    continue;

                reps.Add(new ApiRepository(rep));
            }

            return reps;
        }

        /// <summary>
        /// The name is resolved through mObjectInfoProvider with the caller's resolver, the same
        /// resolution used by every name-based method here.
        /// </summary>
        public ApiRepository GetRepository(
            string name, IUnityOrgResolver unityOrgResolver)
        {
            return new ApiRepository(
                mObjectInfoProvider.GetRepositoryInfo(name, unityOrgResolver));
        }

        /// <summary>
        /// Parses the name into a repository spec, which may carry a server as well as a name, then
        /// delegates to the name-and-server overload with the spec's parts. When the generator
        /// produces no spec, the result is null rather than an exception.
        /// </summary>
        public ApiRepository CreateRepository(
            string name, IUnityOrgResolver unityOrgResolver)
        {
            RepositorySpec repSpec = new SpecGenerator().GenRepositorySpec(
                false, name, unityOrgResolver);

            if (repSpec == null)
                return null;

            return CreateRepository(repSpec.Name, repSpec.Server);
        }

        /// <summary>
        /// A null result from MkRepository is passed on as null rather than wrapped.
        /// </summary>
        public ApiRepository CreateRepository(string name, string server)
        {
            RepositoryInfo repInfo = mBaseCommands.MkRepository(server, name);

            if (repInfo == null)
                return null;

            return new ApiRepository(repInfo);
        }

        /// <summary>
        /// The existing repository is looked up by its old name first because RenameRepository
        /// takes the info object, not a name; the info it returns, carrying the new name, is what
        /// gets wrapped.
        /// </summary>
        public ApiRepository RenameRepository(
            string oldName, string newName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                oldName, unityOrgResolver);

            repInfo = mBaseCommands.RenameRepository(repInfo, newName);

            return new ApiRepository(repInfo);
        }

        public void RemoveRepository(
            string repName, IUnityOrgResolver unityOrgResolver)
        {
            mBaseCommands.RemoveRepository(
                mObjectInfoProvider.GetRepositoryInfo(repName, unityOrgResolver));
        }

        /// <summary>
        /// Same null-skipping pattern as GetAllRepositories, applied to the workspace list from
        /// mObjectInfoProvider.
        /// </summary>
        public List<ApiWorkspace> GetAllWorkspaces()
        {
            List<ApiWorkspace> wks = new List<ApiWorkspace>();
            foreach (WorkspaceInfo workspace in mObjectInfoProvider.GetWorkspaceList())
            {
                if (workspace == null)
                    continue;

                wks.Add(new ApiWorkspace(workspace));
            }

            return wks;
        }

        public ApiWorkspace GetWorkspace(string wkName)
        {
            return new ApiWorkspace(
                mObjectInfoProvider.GetWorkspaceInfo(wkName));
        }

        public ApiWorkspace CreateWorkspace(
            ApiNewWorkspace wkData, IUnityOrgResolver unityOrgResolver)
        {
            // Without a repository in wkData, an empty string goes to MkWorkspace as the
            // repository spec.
            string repSpec = wkData.Repository != null ? wkData.Repository : string.Empty;

            WorkspaceInfo wkInfo = mBaseCommands.MkWorkspace(
                wkData.Path,
                wkData.Name,
                repSpec,
                unityOrgResolver);

            return new ApiWorkspace(wkInfo);
        }

        /// <summary>
        /// Resolves the workspace by its current name, renames it, and wraps the info that
        /// RenameWorkspace returns.
        /// </summary>
        public ApiWorkspace RenameWorkspace(string wkName, string newName)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);

            wkInfo = mBaseCommands.RenameWorkspace(wkInfo, newName);

            return new ApiWorkspace(wkInfo);
        }

        public void RemoveWorkspace(string wkName)
        {
            mBaseCommands.RmWorkspace(mObjectInfoProvider.GetWorkspaceInfo(wkName), false);
        }

        /// <summary>
        /// An empty query gives the unfiltered find; see GetQueryString.
        /// </summary>
        public List<ApiBranch> GetAllBranches(
            string repName, IUnityOrgResolver unityOrgResolver)
        {
            return GetAllBranches(
                repName, string.Empty, unityOrgResolver);
        }

        /// <summary>
        /// Runs a find query against the repository, for example query "name = 'main'" becomes
        /// "find branches where name = 'main'". Only the first result set is read; null rows are
        /// skipped, and each branch is wrapped together with the repository info.
        /// </summary>
        public List<ApiBranch> GetAllBranches(
            string repName, string query, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            QueryResult findResult = mBaseCommands.FindQuery(
                repInfo,
                GetQueryString("branches", query),
                unityOrgResolver);

            List<ApiBranch> results = new List<ApiBranch>();
            // The foreach casts each row of the result set to BranchInfo.
            foreach (BranchInfo branch in findResult.Result[0])
            {
                if (branch == null)
                    continue;

                results.Add(new ApiBranch(branch, repInfo));
            }

            return results;
        }

        /// <summary>
        /// Both lookups go through mObjectInfoProvider; the repository info is also handed to
        /// ApiBranch so the result carries its repository.
        /// </summary>
        public ApiBranch GetBranch(
            string branchFullName, string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            BranchInfo brInfo = mObjectInfoProvider.GetBranchInfo(branchFullName, repInfo);

            return new ApiBranch(brInfo, repInfo);
        }

        /// <summary>
        /// The origin is chosen by an exact, case-sensitive match on OriginType. Any other value,
        /// including null, falls to the default case and returns null instead of throwing.
        /// </summary>
        public ApiBranch CreateBranch(
            ApiNewBranch newBranch, string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            switch (newBranch.OriginType)
            {
                case "changeset":
                    return CreateBranchFromChangeset(repInfo, newBranch);
                case "branch":
                    return CreateBranchFromBranch(repInfo, newBranch);
                case "label":
                    return CreateBranchFromLabel(repInfo, newBranch);
                default:
                    return null;
            }
        }

        public ApiBranch RenameBranch(
            string branchFullName, string newName, string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            BranchInfo brInfo = mObjectInfoProvider.GetBranchInfo(
                branchFullName, repInfo);

            // The branch to rename is identified by the full name given, while the new name first
            // goes through ObjectInfoProvider.GetBranchName.
            brInfo = mBaseCommands.RenameBranch(
                null, repInfo, branchFullName,
                ObjectInfoProvider.GetBranchName(newName));

            // A null result from RenameBranch is returned as null.
            if (brInfo == null)
                return null;

            return new ApiBranch(brInfo, repInfo);
        }

        /// <summary>
        /// Uses the repository name stored on the ApiBranch and resolves it as an already resolved
        /// server name, so no org resolver is needed. The branch is deleted by its Name with
        /// DeleteBranchOptions.None.
        /// </summary>
        public void DeleteBranch(ApiBranch branch)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfoFromResolvedServer(
                branch.Repository.Name);

            mBaseCommands.DeleteBranch(null, repInfo, branch.Name, DeleteBranchOptions.None);
        }

        public List<ApiLabel> GetAllLabels(
            string repName, IUnityOrgResolver unityOrgResolver)
        {
            return GetAllLabels(
                repName, string.Empty, unityOrgResolver);
        }

        /// <summary>
        /// Same query pattern as GetAllBranches. In addition, each label triggers one GetBranchInfo
        /// lookup by its BranchName, so a result of n labels costs n further branch lookups.
        /// </summary>
        public List<ApiLabel> GetAllLabels(
            string repName, string query, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            QueryResult findResult = mBaseCommands.FindQuery(
                repInfo,
                GetQueryString("labels", query),
                unityOrgResolver);

            List<ApiLabel> results = new List<ApiLabel>();
            foreach (MarkerExtendedInfo label in findResult.Result[0])
            {
                if (label == null)
                    continue;

                BranchInfo brInfo = mObjectInfoProvider.GetBranchInfo(label.BranchName, repInfo);
                results.Add(new ApiLabel(label, brInfo, repInfo));
            }

            return results;
        }

        public ApiLabel GetLabel(
            string labelName, string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);
            // The label's branch is derived from the label info through GetLabelBranchInfo.
            MarkerInfo labelInfo = mObjectInfoProvider.GetLabelInfo(labelName, repInfo);
            BranchInfo brInfo = mObjectInfoProvider.GetLabelBranchInfo(labelInfo, repInfo);
            return new ApiLabel(labelInfo, brInfo, repInfo);
        }

        public ApiLabel CreateLabel(
            ApiNewLabel newLabel, string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            // newLabel.Changeset is nullable; reading Value throws InvalidOperationException when
            // it holds no value, before anything is created.
            MarkerInfo labelInfo = mBaseCommands.MkLabel(
                repInfo,
                newLabel.Name,
                newLabel.Changeset.Value,
                newLabel.Comment);

            // Returning here means xlinked repositories are labelled only after the main label
            // exists.
            if (labelInfo == null)
                return null;

            // When ApplyToXlinks is set, the xlinks reachable from the labelled changeset's tree
            // are gathered, and a label with the same name and comment is created in each xlinked
            // repository.
            if (newLabel.ApplyToXlinks)
            {
                IList<Codice.Client.Commands.Xlinks.ClientXlink> mergedExternalClientRepoXlinks =
                    mBaseCommands.GetXlinksInChangesetTree(repInfo, labelInfo.Changeset);

                mBaseCommands.MkLabelInAllXlinkedRepositories(
                    newLabel.Name, newLabel.Comment, mergedExternalClientRepoXlinks);
            }

            BranchInfo brInfo = mObjectInfoProvider.GetLabelBranchInfo(labelInfo, repInfo);

            return new ApiLabel(labelInfo, brInfo, repInfo);
        }

        /// <summary>
        /// Resolves the repository from the label's stored repository name, then reloads the label
        /// by name to get its Id, and renames by that Id. A null result from RenameLabel is
        /// returned as null; otherwise the branch is looked up again for the renamed label.
        /// </summary>
        public ApiLabel RenameLabel(ApiLabel label, string newName)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfoFromResolvedServer(
                label.Repository.Name);

            MarkerInfo labelInfo = mObjectInfoProvider.GetLabelInfo(label.Name, repInfo);

            labelInfo = mBaseCommands.RenameLabel(repInfo, labelInfo.Id, newName);

            if (labelInfo == null)
                return null;

            BranchInfo brInfo = mObjectInfoProvider.GetLabelBranchInfo(labelInfo, repInfo);

            return new ApiLabel(labelInfo, brInfo, repInfo);
        }

        /// <summary>
        /// Removes by the Id already held in the ApiLabel, without reloading the label.
        /// </summary>
        public void RemoveLabel(ApiLabel label)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfoFromResolvedServer(
                label.Repository.Name);

            mBaseCommands.RemoveLabel(repInfo, label.Id);
        }

        public List<ApiChangeset> GetAllChangesets(
            string repName, IUnityOrgResolver unityOrgResolver)
        {
            return GetAllChangesets(
                repName, string.Empty, unityOrgResolver);
        }

        /// <summary>
        /// One IBranchResolver is obtained for the whole loop, and each changeset's branch is
        /// resolved through it by BranchId against the repository spec.
        /// </summary>
        public List<ApiChangeset> GetAllChangesets(
            string repName, string query, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            QueryResult findResult = mBaseCommands.FindQuery(
                repInfo,
                GetQueryString("changesets", query),
                unityOrgResolver);

            IBranchResolver branchResolver = mBranchResolverFactory.GetBranchResolver();
            List<ApiChangeset> results = new List<ApiChangeset>();
            foreach (ChangesetInfo cSet in findResult.Result[0])
            {
                results.Add(
                    new ApiChangeset(cSet,
                        branchResolver.GetBranchInfo(repInfo.GetRepSpec(), cSet.BranchId),
                        repInfo));
            }

            return results;
        }

        /// <summary>
        /// Lists the changesets of one branch; because the branch is already known, every changeset
        /// reuses brInfo instead of resolving its branch.
        /// </summary>
        public List<ApiChangeset> GetBranchChangesets(
            string fullBranchName, string repName,
            string query, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            BranchInfo brInfo = mObjectInfoProvider.GetBranchInfo(
                fullBranchName, repInfo);

            // The branch is matched by its numeric id, and a caller filter is appended with "and".
            // For example branch id 42 with query "owner = 'me'" gives "find changesets where
            // branch = 42 and owner = 'me'".
            string fixedQuery = "branch = " + brInfo.BranchId.ToString();

            if (!string.IsNullOrEmpty(query))
                fixedQuery = string.Format("{0} and {1}", fixedQuery, query);

            QueryResult findResult = mBaseCommands.FindQuery(
                repInfo,
                GetQueryString("changesets", fixedQuery),
                unityOrgResolver);

            List<ApiChangeset> results = new List<ApiChangeset>();
            foreach (ChangesetInfo cSet in findResult.Result[0])
                results.Add(new ApiChangeset(cSet, brInfo, repInfo));

            return results;
        }

        /// <summary>
        /// The changeset's owning branch is fetched by its BranchId so the result carries both.
        /// </summary>
        public ApiChangeset GetChangeset(
            long changesetId, string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            ChangesetInfo cSetInfo = mObjectInfoProvider.GetChangesetInfo(
                changesetId, repInfo);

            BranchInfo brInfo = mObjectInfoProvider.GetBranchInfo(
                cSetInfo.BranchId, repInfo);

            return new ApiChangeset(cSetInfo, brInfo, repInfo);
        }

        /// <summary>
        /// The type strings are turned into status options by ChangeTypesParser, and moved-item
        /// detection uses DEFAULT_MOVED_MATCHING_OPTIONS. A null or empty change list yields an
        /// empty list, never null.
        /// </summary>
        public List<ApiChange> GetPendingChanges(string wkName, string[] types)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);
            WorkspaceStatusOptions options = ChangeTypesParser.GetStatusOptions(types);
            IList changes = mBaseCommands.GetWorkspaceChanges(
                wkInfo, options, DEFAULT_MOVED_MATCHING_OPTIONS);

            List<ApiChange> apiChanges = new List<ApiChange>();

            if (changes == null || changes.Count == 0)
                return apiChanges;

            foreach (ChangeInfo change in changes)
            {
                apiChanges.Add(new ApiChange(change, wkInfo));
            }

            return apiChanges;
        }

        /// <summary>
        /// A null data object passes null paths to BuildSelectedPathsList. The undo recurses into
        /// folders, and the returned paths are those UndoProgressNotifier collected during the
        /// undo, not the input paths.
        /// </summary>
        public List<string> UndoPendingChanges(string wkName, UndoChangesData data)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);

            IList<string> paths = InputPathsNormalizer.BuildSelectedPathsList(
                wkInfo.ClientPath, data != null ? data.Paths : null);

            UndoProgressNotifier progressNotifier = new UndoProgressNotifier();

            mBaseCommands.UndoCheckout(
                wkInfo, paths, new List<string>(),
                UndoCheckoutModifiers.Recurse,
                progressNotifier);

            return progressNotifier.UndoneItems;
        }

        /// <summary>
        /// Reports on an update already launched for this workspace; see GetOperationStatus for the
        /// empty status returned when none is tracked.
        /// </summary>
        public Codice.Client.Api.Operations.OperationStatus GetUpdateStatus(string wkName)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);

            return GetOperationStatus(wkInfo, OperationType.Update);
        }

        /// <summary>
        /// Partial workspaces use the partial update command; the others run the full update, which
        /// checks pending changes first.
        /// </summary>
        public Codice.Client.Api.Operations.OperationStatus Update(string wkName)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);

            return IsPartialWorkspace(wkInfo, mWorkspaceTreeHandler) ?
                    PartialUpdate(wkInfo) : FullUpdate(wkInfo);
        }

        /// <summary>
        /// Each helper resolves the target, sets operationWatcher through its out parameter and
        /// launches the switch. An unknown ObjectType throws before any watcher exists. The status
        /// returned is read from the watcher right after the launch.
        /// </summary>
        public Codice.Client.Api.Operations.OperationStatus Switch(
            string wkName, SwitchTarget switchTarget, IUnityOrgResolver unityOrgResolver)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);
            IOperationWatcher operationWatcher;

            switch (switchTarget.ObjectType)
            {
                case "changeset":
                    SwitchToChangeset(
                        wkInfo, switchTarget.Object, unityOrgResolver, out operationWatcher);
                    break;
                case "branch":
                    SwitchToBranch(
                        wkInfo, switchTarget.Object, unityOrgResolver, out operationWatcher);
                    break;
                case "label":
                    SwitchToLabel(
                        wkInfo, switchTarget.Object, unityOrgResolver, out operationWatcher);
                    break;
                default:
                    throw new CmClientException("SWITCH_OPERATION_NOT_SUPPORTED");
            }
            return operationWatcher.GetStatus();
        }

        /// <summary>
        /// Each instruction becomes a ConfiguredPath whose flag is true only for the Load action;
        /// every other action gives false.
        /// </summary>
        public Codice.Client.Api.Operations.OperationStatus PartialConfigure(
            string wkName, ApiPartialConfigureInfo info)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);
            UpdateProgress progress = new UpdateProgress();
            PartialConfigureCmdImpl partialConfigureCmdImpl =
                new PartialConfigureCmdImpl(null, progress);
            // The watcher and the command share the same UpdateProgress object, which is how the
            // watcher sees the configuration's progress.
            PartialUpdateWatcher watcher = new PartialUpdateWatcher(progress);

            List<ConfiguredPath> paths = info.Instructions
                .Select(l => new ConfiguredPath(l.Path, l.Action == ApiPartialConfigureInfo.PartialConfigureAction.Load))
                .ToList();

            mActionExecutor.LaunchNotifierAction(wkInfo, watcher, delegate ()
            {
                partialConfigureCmdImpl.PartialConfigure(wkInfo, false, paths, false);
            });
            return watcher.GetStatus();
        }

        /// <summary>
        /// Counterpart of GetUpdateStatus for a launched checkin.
        /// </summary>
        public Codice.Client.Api.Operations.OperationStatus GetCheckinStatus(string wkName)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);

            return GetOperationStatus(wkInfo, OperationType.Checkin);
        }

        /// <summary>
        /// Same partial/full split as Update, applied to checkin.
        /// </summary>
        public Codice.Client.Api.Operations.OperationStatus Checkin(
            string wkName, CheckinData checkinData)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);

            return IsPartialWorkspace(wkInfo, mWorkspaceTreeHandler) ?
                    PartialCheckin(wkInfo, checkinData) : FullCheckin(wkInfo, checkinData);
        }

        public Codice.Client.Api.Operations.OperationStatus CreateShelveset(
            string wkName, ShelveCreateData shelveCreateData)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);

            // Shelving is refused for partial workspaces by returning a status that carries the
            // localized error message, not by throwing.
            if (IsPartialWorkspace(wkInfo, mWorkspaceTreeHandler))
                return new OperationStatus(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ERROR_PARTIAL_SHELVE));

            // A shelve is built like a checkin: parameters come from BuildForShelve, and a
            // ShelveOperation runs under a CheckinWatcher inside the executor.
            CheckinParamsBuilder paramsBuilder = new CheckinParamsBuilder(wkInfo.ClientPath);
            CheckinParams ciParams = paramsBuilder.BuildForShelve(shelveCreateData);

            ICheckinOperation checkinOp = new ShelveOperation(null, null);
            IOperationWatcher shelveWatcher = new CheckinWatcher(checkinOp);
            mActionExecutor.LaunchNotifierAction(wkInfo, shelveWatcher, delegate ()
            {
                checkinOp.Run(wkInfo, ciParams);
            });
            return shelveWatcher.GetStatus();
        }

        public ApiRevisionContent GetRevision(
            long revId, string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            RevisionInfo revInfo = mObjectInfoProvider.GetRevisionInfo(
                revId, repInfo);

            // The formatter is asked for the path and branch fields in that order.
            RevisionFormatter formatter = mRevisionFormatterFactory.GetRevisionFormatter(
                repInfo, revInfo, new string[] { "path", "branch" });

            // In the first resolved row, index 0 holds the path and index 1 the branch, matching
            // the field order requested above.
            string[] formattedRev = formatter.Resolve()[0];

            ApiRevisionContent revContent = new ApiRevisionContent(revInfo,
                formattedRev[0], formattedRev[1], repInfo);

            return revContent;
        }

        /// <summary>
        /// The branch is resolved first so the selector is built from its BranchName; when the path
        /// is not under the selector, ItemNotFoundException names the branch.
        /// </summary>
        public ApiRevisionContent GetRevisionFromBranch(
            string path, string branchName, string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            BranchInfo brInfo = mObjectInfoProvider.GetBranchInfo(
                branchName, repInfo);

            string selector = SelectorBuilder.GetSelectorFromSmartBranch(
                repInfo, brInfo.BranchName);

            ApiRevisionContent apiRev = GetRevisionFromSelector(selector, path, repInfo);

            if (apiRev != null)
                return apiRev;

            throw new ItemNotFoundException(path, "branch", brInfo.BranchName, repName);
        }

        /// <summary>
        /// The label info is used only for the exception message; the selector itself is built from
        /// labelName as given.
        /// </summary>
        public ApiRevisionContent GetRevisionFromLabel(
            string path, string labelName, string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            MarkerInfo labelInfo = mObjectInfoProvider.GetLabelInfo(labelName, repInfo);

            string selector = SelectorBuilder.GetSelectorFromLabel(
                repInfo, labelName);

            ApiRevisionContent apiRev = GetRevisionFromSelector(selector, path, repInfo);

            if (apiRev != null)
                return apiRev;

            throw new ItemNotFoundException(path, "label", labelInfo.Name, repName);
        }

        /// <summary>
        /// The selector pins both the changeset's owning branch, looked up through its BranchId,
        /// and the changeset number, for example changeset 27 on /main.
        /// </summary>
        public ApiRevisionContent GetRevisionFromChangeset(
            string path, long csetId, string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            ChangesetInfo csetInfo = mObjectInfoProvider.GetChangesetInfo(csetId, repInfo);

            BranchInfo brInfo = mObjectInfoProvider.GetBranchInfo(
                csetInfo.BranchId, repInfo);

            string selector = SelectorBuilder.GetSelectorFromBranchAndChangeset(
                repInfo, brInfo.BranchName, csetId.ToString());

            ApiRevisionContent apiRev = GetRevisionFromSelector(selector, path, repInfo);

            if (apiRev != null)
                return apiRev;

            throw new ItemNotFoundException(path, "changeset", csetId.ToString(), repName);
        }

        public string DownloadRevisionContentToFile(
            long revId, string repName, IUnityOrgResolver unityOrgResolver, out EnumRevisionType revisionType)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            RevisionInfo revInfo = mObjectInfoProvider.GetRevisionInfo(
                revId, repInfo);

            // The out type is set before the enNone check so that callers receive it on every path
            // that returns.
            revisionType = revInfo.Type;

            // Revisions of type enNone have no content to download, so null is returned while the
            // out type still tells the caller why.
            if (revInfo.Type == EnumRevisionType.enNone)
                return null;

            return mContentDownloader.DownloadRevisionContentToFile(
                repInfo.GetRepSpec(), revInfo);
        }

        public List<ApiDiff> GetChangesetDiff(
            long changesetId, string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            ChangesetInfo csetInfo = mObjectInfoProvider.GetChangesetInfo(
                changesetId, repInfo);

            // A null source makes DoGetChangesetDiff diff the changeset against its parent.
            return DoGetChangesetDiff(null, csetInfo, repInfo);
        }

        /// <summary>
        /// Both changesets are loaded from the same repository, and the diff runs from the source
        /// to the destination.
        /// </summary>
        public List<ApiDiff> GetChangesetDiff(
            long srcCsetId, long dstCsetId, string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            ChangesetInfo srcCsetInfo = mObjectInfoProvider.GetChangesetInfo(
                srcCsetId, repInfo);

            ChangesetInfo dstCsetInfo = mObjectInfoProvider.GetChangesetInfo(
                dstCsetId, repInfo);

            return DoGetChangesetDiff(srcCsetInfo, dstCsetInfo, repInfo);
        }

        /// <summary>
        /// Diffs the branch from its parent changeset, found through GetBranchParentChangeset, to
        /// its head changeset brInfo.Changeset.
        /// </summary>
        public List<ApiDiff> GetBranchDiff(
            string branchName, string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            BranchInfo brInfo = mObjectInfoProvider.GetBranchInfo(branchName, repInfo);

            ChangesetInfo csetInfo = mObjectInfoProvider.GetChangesetInfo(brInfo.Changeset, repInfo);

            ChangesetInfo parentCset = mObjectInfoProvider.GetBranchParentChangeset(brInfo, repInfo);

            return DoGetChangesetDiff(parentCset, csetInfo, repInfo);
        }

        /// <summary>
        /// The path is normalized against the workspace root, and a failed after-trigger is
        /// rethrown as its own exception. Every added tree node, including nested children, is
        /// flattened depth first into full paths by BuildWkOperationResults.
        /// </summary>
        public List<string> Add(string wkName, string path, AddOptions options)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);

            IList notAddedPaths;

            List<string> selectedPaths = InputPathsNormalizer.BuildSelectedPathsList(
                wkInfo.ClientPath, new string[] { path });

            WkAddResult result = mBaseCommands.Add(
                wkInfo, selectedPaths.ToArray(), options,
                null, null, out notAddedPaths);

            if (result.HasTriggerFailed)
                throw result.AfterTriggerException;

            List<string> operationsResult = new List<string>();
            foreach (Codice.Client.Commands.WkTree.AddWorkspaceTreeNode nodeResult in result.AddWkTreeNode)
            {
                BuildWkOperationResults(operationsResult, nodeResult.RootPath, nodeResult.Node);
            }

            return operationsResult;
        }

        /// <summary>
        /// A failed after-trigger is rethrown first. When the checkout touched at least one node,
        /// all normalized input paths are reported; otherwise none are, so the result is not a
        /// per-path success list.
        /// </summary>
        public List<string> Checkout(string wkName, string path)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);

            List<string> selectedPaths = InputPathsNormalizer.BuildSelectedPathsList(
                wkInfo.ClientPath, new string[] { path });

            WkTriggerResult result = mBaseCommands.CheckOut(wkInfo, selectedPaths.ToArray(), false);

            if (result.HasTriggerFailed)
                throw result.AfterTriggerException;

            if (result.WkNodes.Count > 0)
            {
                return selectedPaths;
            }
            else
            {
                return new List<string>();
            }
        }

        public List<string> Move(string wkName, string path, string destination)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);

            string selectedPath = InputPathsNormalizer.BuildSelectedPath(
                wkInfo.ClientPath, path);

            string selectedDestinationpath = InputPathsNormalizer.BuildSelectedPath(
                wkInfo.ClientPath, destination);

            // Checked before the move: afterwards a moved folder would make the destination exist
            // as a directory even when it was a new name, and the file name would then be
            // appended. For example moving a.txt to an existing folder docs yields docs/a.txt,
            // while moving it to b.txt yields b.txt.
            bool isTargetFolder = Directory.Exists(selectedDestinationpath);
            MoveModifiers modifiers = MoveModifiers.Merge |
                MoveModifiers.KeepLocal |
                MoveModifiers.MoveControlledDirAsPrivate |
                MoveModifiers.CreateTargetFolder;

            mBaseCommands.Move(wkInfo, selectedPath, selectedDestinationpath, modifiers);

            string pathResult = selectedDestinationpath;
            if (isTargetFolder)
            {
                // git mv mimic: when moving a file to a folder, result is target folder + moved file
                pathResult = Path.Combine(selectedDestinationpath, Path.GetFileName(selectedPath));
            }

            return new List<string>{pathResult};
        }

        public List<string> Remove(string wkName, string path)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);

            // The list is built from a one-element array, so its first element is the only
            // normalized path.
            string selectedPath = InputPathsNormalizer.BuildSelectedPathsList(
                wkInfo.ClientPath, new string[] { path })[0];

            // Without DeleteOnDisk this removes the item from version control but leaves the file on disk.
            mBaseCommands.Delete(wkInfo, selectedPath, DeleteModifiers.None);

            return new List<string>(new string[] { selectedPath });
        }

        /// <summary>
        /// The target revision is the same item at changesetId. The item id comes from the
        /// workspace tree node at the path and is paired with the changeset number in a RevSpec,
        /// which is resolved against the repository owning the workspace root.
        /// </summary>
        public List<string> Revert(string wkName, string path, long changesetId)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);

            string selectedPath = InputPathsNormalizer.BuildSelectedPathsList(
                wkInfo.ClientPath, new string[] { path })[0];

            // This absolute path is used for the tree lookup, while selectedPath, normalized
            // separately, is what Revert receives and what is returned.
            string fullPath = Path.GetFullPath(Path.Combine(wkInfo.ClientPath, path));

            RepositoryInfo repInfo = mWorkspaceTreeHandler.GetRepositoryFromPath(
                wkInfo, wkInfo.ClientPath);

            Codice.Client.Commands.WkTree.WorkspaceTreeNode treeNode =
                mWorkspaceTreeHandler.WkGetWorkspaceTreeNode(wkInfo, fullPath);

            // A path missing from the workspace tree is reported as not found in this workspace.
            if (treeNode == null)
                throw new ItemNotFoundException(
                    path, "workspace", wkName, repInfo.GetRepSpec().Name);

            SpecResolver specResolver = new SpecResolver(repInfo);

            RevisionInfo fromRevInfo = treeNode.RevInfo;

            RevSpec toRevSpec = new RevSpec
            {
                itemId = fromRevInfo.ItemId,
                changesetNumber = changesetId
            };

            // A result that is null or not a RevisionInfo becomes null here and is reported as
            // ItemNotFoundException naming the item id and the changeset.
            RevisionInfo toRevInfo = specResolver.GetObjectInfoFromSpec(toRevSpec) as RevisionInfo;

            if (toRevInfo == null)
                throw new ItemNotFoundException(treeNode.RevInfo.ItemId.ToString(), "changeset", changesetId.ToString(), repInfo.GetRepSpec().Name);

            mBaseCommands.Revert(
                selectedPath,
                wkInfo,
                fromRevInfo,
                toRevInfo,
                repInfo.GetRepSpec().ToString()
                );

            return new List<string>(new string[] { selectedPath });
        }

        /// <summary>
        /// The path is resolved to a revision at the changeset, then history is fetched by that
        /// revision's ItemId; repName becomes the display name on every entry. The label and branch
        /// variants below follow the same pattern.
        /// </summary>
        public List<ApiRevisionHistory> GetHistoryFromChangeset(
            string path, long csetId, string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            RevisionInfo revInfoFromCset = mObjectInfoProvider.GetRevisionInfoFromCsetSpec(
                path, csetId, repInfo);

            return GetHistoryFromItemId(revInfoFromCset.ItemId, repName, repInfo);
        }

        public List<ApiRevisionHistory> GetHistoryFromLabel(
            string path, string labelName, string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            RevisionInfo revInfoFromLabel = mObjectInfoProvider.GetRevisionInfoFromLabelSpec(
                path, labelName, repInfo);

            return GetHistoryFromItemId(revInfoFromLabel.ItemId, repName, repInfo);
        }

        public List<ApiRevisionHistory> GetHistoryFromBranch(
            string path, string branchName, string repName, IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                repName, unityOrgResolver);

            RevisionInfo revInfoFromBranch = mObjectInfoProvider.GetRevisionInfoFromBranchSpec(
                path, branchName, repInfo);

            return GetHistoryFromItemId(revInfoFromBranch.ItemId, repName, repInfo);
        }

        /// <summary>
        /// Unlike the repository variants, history is requested for the absolute path inside the
        /// workspace, and the repository spec string is used as the display name.
        /// </summary>
        public List<ApiRevisionHistory> GetHistoryFromWorkspace(string path, string wkName)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);

            RepositoryInfo repInfo = mObjectInfoProvider.GetWorkspaceRepositoryInfo(wkInfo);

            path = System.IO.Path.GetFullPath(System.IO.Path.Combine(wkInfo.ClientPath, path));

            ItemHistory historyResult = mBaseCommands.GetRevisionHistory(
                wkInfo, path, false);

            return GetApiHistoryFromHistoryResult(historyResult, repInfo.GetRepSpec().ToString());
        }

        public ApiFileInfo GetFileInfo(string wkName, string filePath)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);

            // Requests Status and WortStatus information, relative to this workspace.
            FileInfoCmdImpl fileInfoCmd = new FileInfoCmdImpl(
                wkInfo, FileInfoFlags.Status | FileInfoFlags.WortStatus, null);

            string absFilePath = Path.GetFullPath(Path.Combine(wkInfo.ClientPath, filePath));
            List<string> pathListResult = new List<string>{absFilePath};

            // When no information comes back, FirstOrDefault yields null and that null is passed
            // to ApiFileInfo.
            Codice.Client.BaseCommands.Fileinfo.FileInfo infoResult = fileInfoCmd.GetFileInfos(pathListResult).FirstOrDefault();

            return new ApiFileInfo(infoResult);
        }

        /// <summary>
        /// Applies the shelveset as a merge into the mount point of the workspace's own repository,
        /// against the workspace changes tree. The resolution options name "forced" with KeepSource
        /// as contributor, and the result lists only the destination paths of file conflicts.
        /// </summary>
        public ApplyShelvesetOperationResult ApplyShelveset(
            string wkName, long shelvesetId)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);

            RepositoryInfo repInfo = mObjectInfoProvider.GetWorkspaceRepositoryInfo(wkInfo);

            ChangesetInfo shelveCsetInfo = mObjectInfoProvider.GetChangesetInfoFromShelveSpec(repInfo, shelvesetId);

            MergeSource mergeSource = GetMergeSourceFromShelve.Get(repInfo, shelveCsetInfo);

            MountPointWithPath mountPoint = GetMountPointForRep.Get(
                wkInfo, repInfo, null, mWorkspaceTreeHandler);

            MergeResolutionOptions resolutionOptions = new MergeResolutionOptions(
                "forced", MergeContributorType.KeepSource, false, true);

            MergeResult mergeResult = MergeImpl.ApplyShelve(
                wkInfo,
                mergeSource,
                mountPoint,
                mWorkspaceTreeHandler.GetChangesTree(wkInfo),
                BuildMerge.ProgressForShelve(wkInfo),
                resolutionOptions);

            return new ApplyShelvesetOperationResult
            {
                Conflicts = ExtractFileConflictsFromMergeResult(mergeResult)
            };
        }

        /// <summary>
        /// The spec is parsed as a revision spec in the workspace's repository, then the item is
        /// restored at the given path inside the workspace.
        /// </summary>
        public List<string> Undelete(string wkName, string spec, string path, IUnityOrgResolver unityOrgResolver)
        {
            WorkspaceInfo wkInfo = mObjectInfoProvider.GetWorkspaceInfo(wkName);
            RepositoryInfo repInfo = mObjectInfoProvider.GetWorkspaceRepositoryInfo(wkInfo);

            if (repInfo == null || wkInfo == null)
                throw new CmException("ISNOT_WK", path);
            
            SpecGenerator specGen = new SpecGenerator();
            BaseRevSpec revSpec = specGen.GenRevSpec(false, spec, unityOrgResolver);
            // A null or path-based spec is handed to ExceptIncorrectSpec.
            if (revSpec == null || revSpec is PathBasedRevSpec)
                specGen.ExceptIncorrectSpec(spec);

            // A spec without its own repository is accepted and taken as referring to the
            // workspace's repository; one naming a different repository throws
            // MUST_BE_ON_SAME_REP.
            if (revSpec.repSpec != null && !revSpec.repSpec.EqualsToRepInfo(repInfo))
                throw new CmClientException("MUST_BE_ON_SAME_REP", spec, path);

            RevSpec toUndeleteSpec = Codice.Client.Cm.Commands.UndeleteCmd.ConvertToRevSpec(repInfo, revSpec, spec);

            UndeleteCmdImpl undeleteCmd = new UndeleteCmdImpl(null);

            // Leading slashes are trimmed because Path.Combine returns the second argument alone
            // when it is rooted, which would drop the workspace root; for example "/src/a.cs"
            // becomes ClientPath combined with src/a.cs.
            string toUndeleteFullPath = Path.GetFullPath(Path.Combine(wkInfo.ClientPath, path.TrimStart('/')));
            undeleteCmd.Undelete(repInfo.GetRepSpec(), wkInfo, toUndeleteSpec, toUndeleteFullPath);

            List<string> undeleteOpResult = new List<string>();
            // Success is judged by the file existing on disk afterwards; File.Exists is false for
            // directories, so an undeleted folder yields an empty list.
            if (File.Exists(toUndeleteFullPath))
                undeleteOpResult.Add(path);

            return undeleteOpResult;
        }

        /// <summary>
        /// Only entries that are FileConflict instances contribute, each with its destination path;
        /// other entries are skipped.
        /// </summary>
        static List<string> ExtractFileConflictsFromMergeResult(MergeResult mergeResult)
        {
            List<string> fileConflicts = new List<string>();

            foreach (var conflict in mergeResult.ResultConflicts.FileConflicts)
            {
                FileConflict fc = conflict as FileConflict;
                if (fc != null)
                {
                    fileConflicts.Add(fc.Dst.Path);
                }
            }
            return fileConflicts;
        }

        /// <summary>
        /// The spec is generated with the workspace's default repository, so a spec without a
        /// repository part is taken relative to it, while one naming another repository resolves
        /// there through csetSpec.repSpec.
        /// </summary>
        void SwitchToChangeset(
            WorkspaceInfo wkInfo,
            string targetCset,
            IUnityOrgResolver unityOrgResolver,
            out IOperationWatcher watcher)
        {
            RepositoryInfo defaultRepInfo = mObjectInfoProvider.GetDefaultWorkspaceRepository(wkInfo);

            SpecGenerator specGen = new SpecGenerator(defaultRepInfo);

            ChangesetSpec csetSpec = specGen.GenChangesetSpec(
                false, targetCset, unityOrgResolver);

            // A changeset spec that cannot be generated is reported as ChangesetNotFoundException
            // with the original text.
            if (csetSpec == null)
                throw new ChangesetNotFoundException(targetCset);

            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                csetSpec.repSpec);

            ChangesetInfo csetInfo = mObjectInfoProvider.GetChangesetInfo(
                csetSpec.csNumber, repInfo);

            BranchInfo brInfo = mObjectInfoProvider.GetBranchInfo(csetInfo.BranchId, repInfo);

            // Partial workspaces set the selector and update in one command, given the branch name
            // and the changeset number. Full workspaces check pending changes and then switch. In
            // both cases the work runs inside the executor, and the watcher is what the caller
            // polls.
            if (IsPartialWorkspace(wkInfo, mWorkspaceTreeHandler))
            {
                UpdateProgress progress = new UpdateProgress();
                watcher = new PartialUpdateWatcher(progress);
                PartialSwitchCmdImpl partialSwitchCmdImpl = new PartialSwitchCmdImpl(null);
                mActionExecutor.LaunchNotifierAction(wkInfo, watcher, delegate ()
                {
                    partialSwitchCmdImpl.SetSelectorAndUpdateToChangeset(
                        repInfo, wkInfo, brInfo.Name, csetSpec.csNumber, SetSelectorFlags.None, progress);
                });
            }
            else
            {
                watcher = new UpdateWatcher(new UpdateNotifier());
                mActionExecutor.LaunchNotifierAction(wkInfo, watcher, delegate ()
                {
                    // The guard runs inside the launched action, so a refusal is thrown there
                    // rather than before launch.
                    PendingChangesBeforeSwitchFromApi.AssertCanSwitchToChangeset(
                        wkInfo, repInfo, brInfo, csetInfo);

                    mBaseCommands.SwitchToChangeset(
                        wkInfo,
                        repInfo,
                        brInfo,
                        csetInfo,
                        UpdateFlags.None,
                        null,
                        null);
                });
            }
        }

        /// <summary>
        /// The label is resolved before the partial check, so a label spec that cannot be generated
        /// is reported ahead of the unsupported-partial error. For partial workspaces the method
        /// throws and the out watcher is never assigned.
        /// </summary>
        void SwitchToLabel(
            WorkspaceInfo wkInfo,
            string targetLabel,
            IUnityOrgResolver unityOrgResolver,
            out IOperationWatcher watcher) 
        {
            RepositoryInfo defaultRepInfo = mObjectInfoProvider.GetDefaultWorkspaceRepository(wkInfo);

            SpecGenerator specGen = new SpecGenerator(defaultRepInfo);

            MarkerSpec markerSpec = specGen.GenMarkerSpec(
                false, targetLabel, unityOrgResolver);

            if (markerSpec == null)
                throw new LabelNotFoundException(targetLabel);

            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                markerSpec.repSpec);

            MarkerInfo labelInfo = mObjectInfoProvider.GetLabelInfo(
                markerSpec.markerName, repInfo);

            if (IsPartialWorkspace(wkInfo, mWorkspaceTreeHandler))
            {
                throw new CmClientException("PARTIAL_SWITCH_TO_LABEL_ERROR_NOT_SUPPORTED");
            }
            else
            {
                watcher = new UpdateWatcher(new UpdateNotifier());
                mActionExecutor.LaunchNotifierAction(wkInfo, watcher, delegate () 
                {
                    PendingChangesBeforeSwitchFromApi.AssertCanSwitchToLabel(
                        wkInfo, repInfo, labelInfo);

                    mBaseCommands.SwitchToLabel(
                        wkInfo,
                        repInfo,
                        labelInfo,
                        UpdateFlags.None,
                        null,
                        null);
                });
            }
        }

        void SwitchToBranch(
            WorkspaceInfo wkInfo,
            string targetBranch,
            IUnityOrgResolver unityOrgResolver,
            out IOperationWatcher watcher) 
        {
            RepositoryInfo defaultRepInfo = mObjectInfoProvider.GetDefaultWorkspaceRepository(wkInfo);

            SpecGenerator specGen = new SpecGenerator(defaultRepInfo);

            // The as cast turns any branch spec that is not a BranchNameSpec into null, which is
            // reported as BranchNotFoundException just like one that cannot be generated.
            BranchNameSpec branchSpec = specGen.GenBranchSpec(
                false, targetBranch, unityOrgResolver) as BranchNameSpec;

            if (branchSpec == null)
                throw new BranchNotFoundException(targetBranch);

            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(
                    branchSpec.repSpec);

            BranchInfo branchInfo = mObjectInfoProvider.GetBranchInfo(
                branchSpec.brName, repInfo);

            // Partial workspaces use SetSelectorAndUpdate with the spec's branch name; full
            // workspaces run the pending-changes guard and then SwitchToBranch inside the action.
            if (IsPartialWorkspace(wkInfo, mWorkspaceTreeHandler))
            {
                UpdateProgress progress = new UpdateProgress();
                watcher = new PartialUpdateWatcher(progress);
                PartialSwitchCmdImpl partialSwitchCmdImpl = new PartialSwitchCmdImpl(null);
                mActionExecutor.LaunchNotifierAction(wkInfo, watcher, delegate ()
                {
                    partialSwitchCmdImpl.SetSelectorAndUpdate
                        (repInfo, wkInfo, branchSpec.brName, SetSelectorFlags.None, progress);
                });
            }
            else
            {
                watcher = new UpdateWatcher(new UpdateNotifier());
                mActionExecutor.LaunchNotifierAction(wkInfo, watcher, delegate ()
                {
                    PendingChangesBeforeSwitchFromApi.AssertCanSwitchToBranch(
                        wkInfo, repInfo, branchInfo);

                    mBaseCommands.SwitchToBranch(
                        wkInfo,
                        repInfo,
                        branchInfo,
                        UpdateFlags.None,
                        null,
                        null);
                });
            }
        }

        /// <summary>
        /// Body of the full update action. The guard runs first, so when the configured policy
        /// would not continue with the pending changes, it throws before Update is called.
        /// </summary>
        void LaunchUpdate(WorkspaceInfo wkInfo)
        {
            PendingChangesBeforeSwitchFromApi.AssertCanUpdate(wkInfo);
            mBaseCommands.Update(
                wkInfo.ClientPath,
                null,
                UpdateFlags.None,
                null);
        }

        /// <summary>
        /// Returns a default OperationStatus when the executor holds no watcher for the workspace
        /// id, or holds one for another operation type, for example asking for checkin status while
        /// an update is tracked. A stored exception takes priority and its message becomes the
        /// status; otherwise the watcher's current status is returned.
        /// </summary>
        OperationStatus GetOperationStatus(WorkspaceInfo wkInfo, OperationType operationType)
        {
            IOperationWatcher operationWatcher = mActionExecutor.GetOperationWatcher(wkInfo.Id);
            if (operationWatcher == null ||
                operationWatcher.GetOperationType() != operationType)
                return new OperationStatus();

            Exception operationException = mActionExecutor.GetException(wkInfo.Id);

            if (operationException != null)
            {
                return new OperationStatus(operationException.Message);
            }

            return operationWatcher.GetStatus();
        }

        /// <summary>
        /// Origin is parsed with long.Parse, so non-numeric text throws FormatException.
        /// </summary>
        ApiBranch CreateBranchFromChangeset(
            RepositoryInfo repInfo, ApiNewBranch newBranch)
        {
            long cSetId = long.Parse(newBranch.Origin);

            ChangesetInfo cSetInfo = mObjectInfoProvider.GetChangesetInfo(
                cSetId, repInfo);

            // Unless TopLevel is set, the new branch becomes a child of the changeset's branch;
            // with TopLevel, -1 is passed as the parent.
            long parentBr = newBranch.TopLevel ? -1 : cSetInfo.BranchId;

            BranchInfo brInfo = mBaseCommands.CreateBranch(
                repInfo,
                newBranch.Name,
                parentBr,
                cSetInfo.ChangesetId,
                newBranch.Comment);

            if (brInfo == null)
                return null;

            return new ApiBranch(brInfo, repInfo);
        }

        /// <summary>
        /// The new branch starts at the origin branch's head changeset, branchInfo.Changeset, and
        /// becomes its child unless TopLevel is set.
        /// </summary>
        ApiBranch CreateBranchFromBranch(
            RepositoryInfo repInfo, ApiNewBranch newBranch)
        {
            BranchInfo branchInfo = mObjectInfoProvider.GetBranchInfo(
                newBranch.Origin, repInfo);

            long parentBr = newBranch.TopLevel ? -1 : branchInfo.BranchId;

            BranchInfo newBranchInfo = mBaseCommands.CreateBranch(
                repInfo,
                newBranch.Name,
                parentBr,
                branchInfo.Changeset,
                newBranch.Comment);

            if (newBranchInfo == null)
                return null;

            return new ApiBranch(newBranchInfo, repInfo);
        }

        /// <summary>
        /// The label's changeset is the starting point. It is loaded only when the branch is not
        /// TopLevel, to supply the parent branch id.
        /// </summary>
        ApiBranch CreateBranchFromLabel(
            RepositoryInfo repInfo, ApiNewBranch newBranch)
        {
            long parentBr = -1;

            MarkerInfo labelInfo = mObjectInfoProvider.GetLabelInfo(
                newBranch.Origin, repInfo);

            if (!newBranch.TopLevel)
            {
                ChangesetInfo cSetInfo = mObjectInfoProvider.GetChangesetInfo(
                    labelInfo.Changeset, repInfo);
                parentBr = cSetInfo.BranchId;
            }

            BranchInfo brInfo = mBaseCommands.CreateBranch(
                repInfo,
                newBranch.Name,
                parentBr,
                labelInfo.Changeset,
                newBranch.Comment);

            if (brInfo == null)
                return null;

            return new ApiBranch(brInfo, repInfo);
        }

        /// <summary>
        /// Null tree content yields null, which each caller turns into ItemNotFoundException.
        /// </summary>
        ApiRevisionContent GetRevisionFromSelector(
            string selector, string path, RepositoryInfo repInfo)
        {
            TreeContent treeContent = mBaseCommands.GetSelectorContent(selector, path, false);

            if (treeContent == null)
                return null;

            return new ApiRevisionContent(path, treeContent, repInfo);
        }

        /// <summary>
        /// A null or empty path falls back to ClientConfig.Get(); otherwise the configuration is
        /// initialized from the given file.
        /// </summary>
        void InitConfiguration()
        {
            if (string.IsNullOrEmpty(mClientConfFilePath))
            {
                ClientConfig.Get();
            }
            else
                ClientConfig.Init(mClientConfFilePath);
        }

        List<ApiDiff> DoGetChangesetDiff(
            ChangesetInfo srcCset, ChangesetInfo dstCset, RepositoryInfo repInfo)
        {
            // A null source means diffing against the destination's parent: for destination
            // changeset 15 with ParentId 14, the diff runs from 14 to 15.
            long srcCsetId = (srcCset == null) ? dstCset.ParentId : srcCset.ChangesetId;

            long dstCsetId = dstCset.ChangesetId;

            List<ClientDiff> diffs = mBaseCommands.DiffChangeset(repInfo, srcCsetId, dstCsetId);

            List<ApiDiff> apiDiffs = new List<ApiDiff>();
            // Null or empty diffs give an empty list; otherwise each client diff is wrapped and
            // then given its merge information.
            if (diffs == null || diffs.Count == 0)
                return apiDiffs;

            IBranchResolver branchResolver = mBranchResolverFactory.GetBranchResolver();
            foreach (ClientDiff diff in diffs)
            {
                ApiDiff apiDiff = new ApiDiff(diff);
                AddMergeInfoToDiff(diff, apiDiff, branchResolver);
                apiDiffs.Add(apiDiff);
            }

            return apiDiffs;
        }

        /// <summary>
        /// If reading the configured language fails, Localization is still initialized with an
        /// empty language before the exception is rethrown to Init.
        /// </summary>
        void InitLocalization()
        {
            try
            {
                Localization.Init(ClientConfig.Get().GetLanguage());
            }
            catch (Exception)
            {
                Localization.Init(string.Empty);
                throw;
            }
        }

        /// <summary>
        /// Diffs without related merges are left unchanged. Otherwise the repository is rebuilt
        /// from the ApiDiff's name and server. Each merge's source object is cast to ChangesetInfo
        /// and added as an ApiMerge, with its branch resolved through the shared resolver.
        /// </summary>
        void AddMergeInfoToDiff(
            ClientDiff diff, ApiDiff apiDiff, IBranchResolver branchResolver)
        {
            if (!diff.HasRelatedMerges())
                return;

            RepositorySpec repSpec = RepositorySpec.BuildFromNameAndResolvedServer(
                apiDiff.Repository.Name, apiDiff.Repository.Server);

            RepositoryInfo repInfo = mObjectInfoProvider.GetRepositoryInfo(repSpec);

            foreach (RevisionMerge merge in diff.ItemMerge.Merges)
            {
                ChangesetInfo origCset = (ChangesetInfo)merge.Link.SourceObject;

                BranchInfo brInfo = branchResolver.GetBranchInfo(repSpec, origCset.BranchId);

                apiDiff.AddMerge(new ApiMerge(
                    merge.Type, new ApiChangeset(origCset, brInfo, repInfo)));
            }
        }

        /// <summary>
        /// Merging is delegated to MergeImpl with the workspace name and source text; this class
        /// only supplies its object info provider.
        /// </summary>
        public MergeResultStatus Merge(string wkName, string source, IUnityOrgResolver unityOrgResolver) =>
            MergeImpl.Merge(wkName, source, mObjectInfoProvider, unityOrgResolver);

        /// <summary>
        /// AssemblyResolver is enabled before any client type is created. The helpers that take
        /// mBaseCommands capture its value at construction, so they must be created after it is
        /// assigned; the workspace tree handler is fetched from CmConnection after
        /// ClientHandlers.Register.
        /// </summary>
        void InitBaseCommandsImpl()
        {
            AssemblyResolver.Enabled();

            mBaseCommands = new BaseCommandsImpl();
            ClientHandlers.Register();

            mObjectInfoProvider = new ObjectInfoProvider(mBaseCommands, new SpecResolverFactory());
            mContentDownloader = new ContentDownloader(mBaseCommands);
            mBranchResolverFactory = new BranchResolverFactory();
            mRevisionFormatterFactory = new RevisionFormatterFactory();
            mActionExecutor = new ActionExecutor(mBaseCommands);
            mWorkspaceTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
        }

        /// <summary>
        /// Example: ("labels", "") gives "find labels", and ("labels", "name = 'v1'") gives "find
        /// labels where name = 'v1'". The query text is inserted as is.
        /// </summary>
        string GetQueryString(string objectType, string query)
        {
            if (string.IsNullOrEmpty(query))
                return string.Format("find {0}", objectType);

            return string.Format("find {0} where {1}", objectType, query);
        }

        /// <summary>
        /// Depth first, parent before children, each path built on its parent's: root /ws with node
        /// src holding a.cs yields /ws/src, then /ws/src/a.cs.
        /// </summary>
        void BuildWkOperationResults(List<string> results, string rootPath, Codice.Client.Commands.WkTree.WorkspaceTreeNode node)
        {
            string nodePath = Path.Combine(rootPath, node.Name);
            results.Add(nodePath);
            if (node.HasChildren)
            {
                foreach (Codice.Client.Commands.WkTree.WorkspaceTreeNode childer in node.Children)
                    BuildWkOperationResults(results, nodePath, childer);
            }
        }

        /// <summary>
        /// repositoryDisplayName is passed through unchanged to each history entry.
        /// </summary>
        List<ApiRevisionHistory> GetHistoryFromItemId(long itemId, string repositoryDisplayName, RepositoryInfo repInfo)
        {
            ItemHistory historyResult = mBaseCommands.GetRevisionHistory(
                repInfo, itemId);

            return GetApiHistoryFromHistoryResult(historyResult, repositoryDisplayName);
        }

        /// <summary>
        /// Every partial/full choice in this class goes through here, and the answer is whatever
        /// IsGameUIWorkspace reports for the workspace.
        /// </summary>
        static bool IsPartialWorkspace(WorkspaceInfo wkInfo, IWorkspaceTreeHandler workspaceTreeHandler)
        {
            return workspaceTreeHandler.IsGameUIWorkspace(wkInfo);
        }

        /// <summary>
        /// Each revision's branch is looked up in the history's Branches by the revision's
        /// BranchId; entries keep the order of historyResult.Revisions.
        /// </summary>
        List<ApiRevisionHistory> GetApiHistoryFromHistoryResult(ItemHistory historyResult, string repositoryDisplayName)
        {
            List<ApiRevisionHistory> results = new List<ApiRevisionHistory>();
            foreach (HistoryRevision hrev in historyResult.Revisions)
            {
                HistoryBranch hbrDest = historyResult.Branches[hrev.BranchId];
                results.Add(new ApiRevisionHistory(hrev, hbrDest, repositoryDisplayName));
            }
            return results;
        }

        /// <summary>
        /// The watcher reads the command's own Progress object. A null Recurse counts as false, and
        /// the paths are normalized inside the action, relative to the workspace root.
        /// </summary>
        OperationStatus PartialCheckin(WorkspaceInfo wkInfo, CheckinData checkinData)
        {
            PartialCheckinCmdImpl partialCheckinCmdImpl = new PartialCheckinCmdImpl(null, wkInfo);
            IOperationWatcher checkinWatcher = new PartialCheckinWatcher(partialCheckinCmdImpl.Progress);
            mActionExecutor.LaunchNotifierAction(wkInfo, checkinWatcher, delegate ()
            {
                List<ItemError> errors;
                partialCheckinCmdImpl.PartialCheckin(
                    InputPathsNormalizer.BuildSelectedPathsList(
                        wkInfo.ClientPath, checkinData.Paths),
                    checkinData.Comment, checkinData.Recurse.GetValueOrDefault(), false, out errors);
            });
            return checkinWatcher.GetStatus();
        }

        /// <summary>
        /// Parameters are built before the launch, so any exception from building them reaches the
        /// caller directly; the operation itself comes from mBaseCommands.
        /// </summary>
        OperationStatus FullCheckin(WorkspaceInfo wkInfo, CheckinData checkinData)
        {
            CheckinParamsBuilder paramsBuilder = new CheckinParamsBuilder(wkInfo.ClientPath);
            Codice.Client.Commands.CheckIn.CheckinParams ciParams = paramsBuilder.Build(checkinData);

            ICheckinOperation checkinOp = mBaseCommands.CreateCheckInOperation();
            IOperationWatcher checkinWatcher = new CheckinWatcher(checkinOp);
            mActionExecutor.LaunchNotifierAction(wkInfo, checkinWatcher, delegate ()
            {
                checkinOp.Run(wkInfo, ciParams);
            });
            return checkinWatcher.GetStatus();
        }

        Codice.Client.Api.Operations.OperationStatus PartialUpdate(WorkspaceInfo wkInfo)
        {
            // One UpdateProgress is shared between the command and its watcher; the returned
            // status is the watcher's right after the launch.
            UpdateProgress progress = new UpdateProgress();
            PartialUpdateCmdImpl partialUpdateCmdImpl =
                new PartialUpdateCmdImpl(null, progress);
            PartialUpdateWatcher watcher = new PartialUpdateWatcher(progress);
            mActionExecutor.LaunchNotifierAction(wkInfo, watcher, delegate ()
            {
                partialUpdateCmdImpl.PartialUpdate(wkInfo, null, false);
            });
            return watcher.GetStatus();
        }

        /// <summary>
        /// Runs LaunchUpdate, guard then update, under an UpdateWatcher inside the executor.
        /// </summary>
        Codice.Client.Api.Operations.OperationStatus FullUpdate(WorkspaceInfo wkInfo)
        {
            UpdateWatcher updateWatcher = new UpdateWatcher(new UpdateNotifier());
            mActionExecutor.LaunchNotifierAction(wkInfo, updateWatcher, delegate ()
            {
                LaunchUpdate(wkInfo);
            });
            return updateWatcher.GetStatus();
        }

        /// <summary>
        /// Set once by Init and never cleared afterwards.
        /// </summary>
        static BaseCommandsAPI mInstance = null;
        /// <summary>
        /// Being static readonly, the same options object is passed to every GetPendingChanges
        /// call.
        /// </summary>
        static readonly MovedMatchingOptions DEFAULT_MOVED_MATCHING_OPTIONS =
            new MovedMatchingOptions
            {
                AllowedChangesPerUnit = 0.2,
                bTxtMatchingOnlySameExtension = true,
                bBinMatchingOnlySameExtension = true,
                bIgnoreEolAndWhitespaces = true
            };

        /// <summary>
        /// Guards shared by update and every switch: each asks the pending-changes policy from the
        /// client config what it would do, and throws unless the answer is Continue, so the API never
        /// prompts or silently shelves or discards local work.
        /// </summary>
        private static class PendingChangesBeforeSwitchFromApi
        {
            /// <summary>
            /// Update has no target selector, so only the workspace and the configured
            /// pending-changes action are weighed.
            /// </summary>
            public static void AssertCanUpdate(WorkspaceInfo wkInfo)
            {
                PendingChangesBeforeSwitchAction.Action pendingChangesAction = PendingChangesBeforeSwitchAction.CalculateForUpdate(
                    wkInfo,
                    UpdateFlags.None,
                    ClientConfig.Get().GetPendingChangesOnSwitchAction(),
                    null,
                    null);

                if (pendingChangesAction != PendingChangesBeforeSwitchAction.Action.Continue)
                {
                    throw new PendingChangesException("CANNOT_UPDATE_WITH_PENDING_CHANGES");
                }
            }

            /// <summary>
            /// The three AssertCanSwitchTo methods differ only in the selector entry they build:
            /// branch name, branch name plus changeset number, or label name.
            /// </summary>
            public static void AssertCanSwitchToBranch(
                WorkspaceInfo wkInfo,
                RepositoryInfo targetRepInfo,
                BranchInfo targetBrInfo)
            {
                SwitchToSelectorEntry switchToSelectorEntry = new SwitchToBranchSelectorEntry(
                    targetRepInfo, targetBrInfo.Name);

                AssertCanSwitch(wkInfo, switchToSelectorEntry);
            }

            public static void AssertCanSwitchToChangeset(
                WorkspaceInfo wkInfo,
                RepositoryInfo targetRepInfo,
                BranchInfo targetBrInfo,
                ChangesetInfo targetCsetInfo)
            {
                SwitchToSelectorEntry switchToSelectorEntry = new SwitchToChangesetSelectorEntry(
                    targetRepInfo, targetBrInfo.Name, targetCsetInfo.ChangesetId.ToString());

                AssertCanSwitch(wkInfo, switchToSelectorEntry);
            }

            public static void AssertCanSwitchToLabel(
                WorkspaceInfo wkInfo,
                RepositoryInfo targetRepInfo,
                MarkerInfo targetLbInfo)
            {
                SwitchToSelectorEntry switchToSelectorEntry = new SwitchToLabelSelectorEntry(
                    targetRepInfo, targetLbInfo.Name);

                AssertCanSwitch(wkInfo, switchToSelectorEntry);
            }

            static void AssertCanSwitch(WorkspaceInfo wkInfo, SwitchToSelectorEntry switchToSelectorEntry)
            {
                // The selector text the switch would produce is built and parsed first, so
                // CalculateForSwitch receives the target selector rather than the current one.
                string newSelectorText = SwitchToBranchCmdImpl.BuildNewSelector(wkInfo, switchToSelectorEntry);
                WorkspaceSelector ws = CmConnection.Get().GetSelectorHandler().GetSelectorFromText(newSelectorText, true);
                UserAction pendingChangesUserAction = ClientConfig.Get().GetPendingChangesOnSwitchAction();

                PendingChangesBeforeSwitchAction.Action pendingChangesAction = PendingChangesBeforeSwitchAction.CalculateForSwitch(
                    wkInfo,
                    ws,
                    UpdateFlags.None,
                    SetSelectorFlags.None,
                    pendingChangesUserAction,
                    null,
                    null
                );

                if (pendingChangesAction != PendingChangesBeforeSwitchAction.Action.Continue)
                {
                    throw new PendingChangesException("CANNOT_SWITCH_WITH_PENDING_CHANGES");
                }
            }
        }
    }
}
