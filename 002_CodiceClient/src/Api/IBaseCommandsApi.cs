/*
 * Declares the calls behind the API in two families: repository objects (repositories, branches,
 * labels, changesets, revisions, diffs and histories), mostly addressed by name plus an
 * IUnityOrgResolver, and workspace operations addressed by workspace name. Overloads with an extra
 * query string sit beside the plain listing calls. Update, Switch, PartialConfigure, Checkin and
 * CreateShelveset return an OperationStatus, and GetUpdateStatus and GetCheckinStatus return one
 * from the workspace name alone; single-path workspace edits return a list of strings.
 */
using System.Collections.Generic;

using Codice.Client.Api.Model;
using Codice.Client.Api.Operations;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Api
{
    /// <summary>
    /// What the API's controllers ask of the client: BaseCommandsAPI serves it, and the web host
    /// hands it to each controller.
    /// </summary>
    public interface IBaseCommandsApi
    {
        /// <summary>
        /// The only listing call that takes neither a repository name nor a resolver.
        /// </summary>
        List<ApiRepository> GetAllRepositories();

        ApiRepository GetRepository(
            string name, IUnityOrgResolver unityOrgResolver);

        ApiRepository CreateRepository(
            string name, IUnityOrgResolver unityOrgResolver);

        /// <summary>
        /// Overload that takes a server string in place of an IUnityOrgResolver.
        /// </summary>
        ApiRepository CreateRepository(string name, string server);

        ApiRepository RenameRepository(
            string oldName, string newName, IUnityOrgResolver unityOrgResolver);

        void RemoveRepository(
            string repName, IUnityOrgResolver unityOrgResolver);

        List<ApiBranch> GetAllBranches(
            string repName, IUnityOrgResolver unityOrgResolver);

        List<ApiBranch> GetAllBranches(
            string repName, string query, IUnityOrgResolver unityOrgResolver);

        ApiBranch GetBranch(
            string branchFullName, string repName, IUnityOrgResolver unityOrgResolver);

        ApiBranch CreateBranch(
            ApiNewBranch newBranch, string repName, IUnityOrgResolver unityOrgResolver);

        ApiBranch RenameBranch(
            string branchFullName, string newName, string repName, IUnityOrgResolver unityOrgResolver);

        /// <summary>
        /// Takes an ApiBranch with no repository name or resolver, so everything needed to find the
        /// branch must travel in that object; RenameLabel and RemoveLabel work the same way with an
        /// ApiLabel.
        /// </summary>
        void DeleteBranch(ApiBranch branch);

        List<ApiLabel> GetAllLabels(
            string repName, IUnityOrgResolver unityOrgResolver);

        List<ApiLabel> GetAllLabels(
            string repName, string query, IUnityOrgResolver unityOrgResolver);

        ApiLabel GetLabel(
            string labelName, string repName, IUnityOrgResolver unityOrgResolver);

        ApiLabel CreateLabel(
            ApiNewLabel newLabel, string repName, IUnityOrgResolver unityOrgResolver);

        ApiLabel RenameLabel(ApiLabel label, string newName);

        void RemoveLabel(ApiLabel label);

        List<ApiChangeset> GetAllChangesets(
            string repName, IUnityOrgResolver unityOrgResolver);

        List<ApiChangeset> GetAllChangesets(
            string repName, string query, IUnityOrgResolver unityOrgResolver);

        /// <summary>
        /// Needs the full branch name, the repository and a query; unlike GetAllChangesets, it has
        /// no overload without a query.
        /// </summary>
        List<ApiChangeset> GetBranchChangesets(
            string fullBranchName, string repName,
            string query, IUnityOrgResolver unityOrgResolver);

        ApiChangeset GetChangeset(
            long changesetId, string repName, IUnityOrgResolver unityOrgResolver);

        List<ApiChange> GetPendingChanges(string wkName, string[] types);

        List<string> UndoPendingChanges(string wkName, UndoChangesData data);

        /// <summary>
        /// Returns an OperationStatus from the workspace name alone, the same type that Update
        /// returns.
        /// </summary>
        OperationStatus GetUpdateStatus(string wkName);

        OperationStatus Update(string wkName);

        /// <summary>
        /// Unlike Update, Switch takes a resolver alongside its SwitchTarget.
        /// </summary>
        OperationStatus Switch(
            string wkName, SwitchTarget switchTarget, IUnityOrgResolver unityOrgResolver);

        OperationStatus PartialConfigure(
            string wkName, ApiPartialConfigureInfo info);

        OperationStatus GetCheckinStatus(string wkName);

        OperationStatus Checkin(
            string wkName, CheckinData checkinData);

        OperationStatus CreateShelveset(
            string wkName, ShelveCreateData shelveCreateData);

        ApiRevisionContent GetRevision(
            long revId, string repName, IUnityOrgResolver unityOrgResolver);

        ApiRevisionContent GetRevisionFromBranch(
            string path, string branchName, string repName, IUnityOrgResolver unityOrgResolver);

        List<ApiRevisionHistory> GetHistoryFromLabel(
            string path, string labelName, string repName, IUnityOrgResolver unityOrgResolver);

        ApiRevisionContent GetRevisionFromLabel(
            string path, string labelName, string repName, IUnityOrgResolver unityOrgResolver);

        ApiRevisionContent GetRevisionFromChangeset(
            string path, long csetId, string repName, IUnityOrgResolver unityOrgResolver);

        /// <summary>
        /// Returns a string and reports the kind of revision through revisionType, so callers learn
        /// both in a single call.
        /// </summary>
        string DownloadRevisionContentToFile(
            long revId, string repName, IUnityOrgResolver unityOrgResolver, out EnumRevisionType revisionType);

        List<ApiDiff> GetChangesetDiff(
            long changesetId, string repName, IUnityOrgResolver unityOrgResolver);

        /// <summary>
        /// Overload that takes two changesets, srcCsetId and dstCsetId, instead of one.
        /// </summary>
        List<ApiDiff> GetChangesetDiff(
            long srcCsetId, long dstCsetId, string repName, IUnityOrgResolver unityOrgResolver);

        List<ApiDiff> GetBranchDiff(
            string branchName, string repName, IUnityOrgResolver unityOrgResolver);

        /// <summary>
        /// Add, Checkout, Move, Remove and Revert act on one path of the named workspace and return
        /// a list of strings; Revert also takes a changeset id.
        /// </summary>
        List<string> Add(string wkName, string path, AddOptions options);

        List<string> Checkout(string wkName, string path);

        List<string> Move(string wkName, string path, string destination);

        List<string> Remove(string wkName, string path);

        List<string> Revert(string wkName, string path, long changesetId);

        List<ApiRevisionHistory> GetHistoryFromChangeset(
            string path, long csetId, string repName, IUnityOrgResolver unityOrgResolver);

        List<ApiRevisionHistory> GetHistoryFromBranch(
            string path, string branchName, string repName, IUnityOrgResolver unityOrgResolver);

        ApiFileInfo GetFileInfo(string wkName, string filePath);

        /// <summary>
        /// Returns its own ApplyShelvesetOperationResult rather than an OperationStatus.
        /// </summary>
        ApplyShelvesetOperationResult ApplyShelveset(
            string wkName, long shelvesetId);

        /// <summary>
        /// Undelete takes a workspace name yet also a spec and a resolver, as Merge does for its
        /// source.
        /// </summary>
        List<string> Undelete(string wkName, string spec, string path, IUnityOrgResolver unityOrgResolver);

        MergeResultStatus Merge(string wkName, string source, IUnityOrgResolver unityOrgResolver);
    }
}
