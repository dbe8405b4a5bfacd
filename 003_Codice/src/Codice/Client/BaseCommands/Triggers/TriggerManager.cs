/*
 * Runs client-side triggers around update, check-in, checkout, set-selector and workspace-creation
 * operations. Each entry point asks the server's trigger handler for the triggers registered for
 * its type, event (before or after) and repository type, and returns early when there are none.
 * Otherwise it fills a TriggerExecutionBlock with input lines and named variables. It then passes
 * the block to TriggerRunner with a human-readable message and the one shared web trigger client.
 * Shared helpers add the standard and client variables and resolve the project GUID, repository
 * info and branch names. Checkout groups its paths per repository through
 * PathsRepositoryClassifier and runs triggers once for each repository.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Triggers;
using Codice.CM.Common;
using Codice.Utils;
using Codice.Client.Commands.Tree;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Selectors;
using Codice.CM.Common.Merge;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Text;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands.CheckIn;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Triggers
{
    public static partial class TriggerManager
    {
        /// <summary>
        /// Pairs the merge links of one repository with that repository, so check-in can serialize
        /// links from several repositories into one variable.
        /// </summary>
        internal class PendingMergeLinksWithRepository
        {
            internal RepositoryInfo RepInfo;
            internal readonly PendingMergeLink[] MergeLinks;

            internal PendingMergeLinksWithRepository(
                RepositoryInfo repInfo,
                PendingMergeLink[] mergeLinks)
            {
                RepInfo = repInfo;
                MergeLinks = mergeLinks;
            }
        }

        /// <summary>
        /// Supplies report lines that after-update triggers receive as input, one input line per
        /// entry.
        /// </summary>
        public interface IUpdatedItems
        {
            List<string> GetUpdatedItemsReport();
        }

        public static void RunBeforeUpdateTriggers(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            string path,
            long srcCsetId,
            long dstCsetId)
        {
            // A null repository makes this a no-op instead of a failure.
            if (repInfo == null)
                return;

            ITriggerHandler triggerHandler =
                CmConnection.Get().GetTriggerHandler(repInfo.Server);

            // The execution block is only built after a non-empty list comes back, so no changeset
            // or branch lookup happens when nothing is registered.
            TriggerInfo[] triggersToExecute = triggerHandler.GetTriggerList(
                EnumTriggerType.update, EnumTriggerEventType.before, repInfo.Type);

            if (triggersToExecute == null || triggersToExecute.Length == 0)
                return;

            HumanReadableMessage humanReadableMessage =
                TriggerMessage.ForBeforeUpdate(
                    repInfo, path, srcCsetId, dstCsetId,
                    UserInfo.Get().GetCurrentSEID().Data);

            TriggerRunner.ExecuteClientSideTriggers(
                EnumTriggerEventType.before, triggersToExecute,
                GetUpdateExecutionBlock(
                    wkInfo, path, repInfo, srcCsetId, dstCsetId),
                mGetWebTriggerClient, humanReadableMessage);
        }

        /// <summary>
        /// Split into GetAfterUpdateTriggers and ExecuteAfterUpdateTriggers, so a caller can fetch
        /// the list separately and pass it in later.
        /// </summary>
        public static void RunAfterUpdateTriggers(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            string path,
            IUpdatedItems updatedItems,
            long srcCsetId,
            long dstCsetId)
        {
            TriggerInfo[] triggersToExecute = GetAfterUpdateTriggers(repInfo);

            ExecuteAfterUpdateTriggers(wkInfo, repInfo, path,
                updatedItems, srcCsetId, dstCsetId, triggersToExecute);
        }

        /// <summary>
        /// Returns null for a null repInfo. Otherwise it returns whatever the handler gives, and
        /// ExecuteAfterUpdateTriggers treats null or empty as nothing to run.
        /// </summary>
        public static TriggerInfo[] GetAfterUpdateTriggers(RepositoryInfo repInfo)
        {
            if (repInfo == null)
                return null;

            ITriggerHandler triggerHandler =
                CmConnection.Get().GetTriggerHandler(repInfo.Server);

            return triggerHandler.GetTriggerList(
                EnumTriggerType.update,
                EnumTriggerEventType.after,
                repInfo.Type);
        }

        public static void ExecuteAfterUpdateTriggers(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            string path,
            IUpdatedItems updatedItems,
            long srcCsetId,
            long dstCsetId,
            TriggerInfo[] triggers)
        {
            if (triggers == null || triggers.Length == 0)
                return;

            TriggerExecutionBlock executionBlock = GetUpdateExecutionBlock(
                    wkInfo, path, repInfo, srcCsetId, dstCsetId);

            // The block starts with no input lines, so the report lines are the whole input. A
            // null updatedItems leaves the input empty.
            if (updatedItems != null)
            {
                foreach (string report in updatedItems.GetUpdatedItemsReport())
                    executionBlock.Input.Add(report);
            }

            HumanReadableMessage humanReadableMessage =
                TriggerMessage.ForAfterUpdate(
                    repInfo, path, srcCsetId, dstCsetId,
                    UserInfo.Get().GetCurrentSEID().Data,
                    wkInfo.Name);

            TriggerRunner.ExecuteClientSideTriggers(
                   EnumTriggerEventType.after, triggers, executionBlock,
                   mGetWebTriggerClient, humanReadableMessage);
        }

        /// <summary>
        /// repInfo is read before any check, so it must not be null here. The merge links are only
        /// serialized for the before event, or for the after event when createdChangesetId is not
        /// -1.
        /// </summary>
        internal static void RunCheckInTriggers(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            MountPointWithPath mount,
            TreeChangedNode changedTree,
            PendingMergeLinksWithRepository[] mergeLinks,
            long createdChangesetId,
            string comment,
            EnumTriggerType triggerType,
            EnumTriggerEventType eventtype,
            ICheckinChangedPathResolver pathResolver)
        {
            TriggerInfo[] triggersToExecute =
                CmConnection.Get().GetTriggerHandler(repInfo.Server).GetTriggerList(
                    triggerType,
                    eventtype,
                    repInfo.Type);

            if (triggersToExecute == null || triggersToExecute.Length == 0)
                return;

            // Each changed node, resolved through pathResolver, becomes one input line that
            // carries its status.
            List<string> pathsWithStatusForTrigger = CheckinTreeWalker.GetPathsWithStatusForTrigger(
                changedTree, pathResolver);

            // Guid.Empty when the repository belongs to no project.
            Guid projectGuid = ResolveProjectGuid(repInfo);

            TriggerExecutionBlock executionBlock = new TriggerExecutionBlock(
                string.Empty, projectGuid, repInfo.Name, repInfo.GUID, null);

            // Standard variables are added before the operation-specific ones. Variables.Add would
            // reject the same key added twice.
            AddStandardVariableBlock(executionBlock, repInfo.Server);

            foreach (string path in pathsWithStatusForTrigger)
                executionBlock.Input.Add(path);

            // An unresolved working branch leaves the full name empty, and the short name is taken
            // from that with CmPath.GetName.
            BranchInfo workingBranchInfo = CmConnection.Get().GetWorkspaceTreeHandler().TryGetWorkingBranch(wkInfo, mount);
            string fullBranchName = workingBranchInfo != null ? workingBranchInfo.BranchName : string.Empty;

            executionBlock.Variables.Add("PLASTIC_BRANCH_NAME", CmPath.GetName(fullBranchName).ToString());
            executionBlock.Variables.Add("PLASTIC_FULL_BRANCH_NAME", fullBranchName);

            executionBlock.Variables.Add("PLASTIC_COMMENT", comment);

            AddClientTriggerVariablesBlock(executionBlock, wkInfo, repInfo.GetRepSpec());

            // Before check-in the links are reported as pending. After check-in they are reported
            // as created merge links with the new changeset id. After the event with an id of -1,
            // neither variable is set.
            if (eventtype == EnumTriggerEventType.before)
            {
                executionBlock.Variables.Add(
                    "PLASTIC_PENDING_MERGE_LINKS",
                    SerializePendingMergeLinks(mergeLinks));
            }

            if (eventtype == EnumTriggerEventType.after &&
                createdChangesetId != -1)
            {
                executionBlock.Variables.Add(
                    "PLASTIC_CHANGESET",
                    createdChangesetId.ToString());

                executionBlock.Variables.Add(
                    "PLASTIC_MERGE_LINKS",
                    SerializePendingMergeLinks(mergeLinks));
            }


            HumanReadableMessage humanReadableMessage =
                TriggerMessage.ForCheckIn(
                    eventtype,
                    comment,
                    createdChangesetId,
                    repInfo,
                    UserInfo.Get().GetCurrentSEID().Data,
                    fullBranchName);

            TriggerRunner.ExecuteClientSideTriggers(eventtype, triggersToExecute, executionBlock,
                mGetWebTriggerClient, humanReadableMessage);
        }

        /// <summary>
        /// A null result from the classifier means there are no paths or no root repository, and
        /// then no trigger runs. Otherwise triggers run separately for each repository that has
        /// paths and registered triggers.
        /// </summary>
        internal static void RunCheckOutTriggers(
            WorkspaceInfo wkInfo,
            EnumTriggerType triggerType,
            EnumTriggerEventType eventtype,
            string comment,
            IList<string> paths)
        {
            Dictionary<RepositorySpec, IList<string>> pathsByRepSpec =
                PathsRepositoryClassifier.GetPathsByRepository(wkInfo, paths);

            if (pathsByRepSpec == null)
                return;

            foreach (RepositorySpec repSpec in pathsByRepSpec.Keys)
            {
                IList<string> repPaths = null;

                pathsByRepSpec.TryGetValue(repSpec, out repPaths);
                // Skips a repository whose list is missing or empty.
                if (repPaths == null || repPaths.Count == 0)
                    continue;

                // Supplies the repository type for the trigger query and the GUIDs for the block.
                RepositoryInfo repInfo = GetRepositoryInfo(repSpec);

                TriggerInfo[] triggersToExecute =
                    CmConnection.Get().GetTriggerHandler(repSpec.Server).GetTriggerList(
                        triggerType,
                        eventtype,
                        repInfo.Type);

                if (triggersToExecute == null || triggersToExecute.Length == 0)
                {
                    continue;
                }

                Guid projectGuid = ResolveProjectGuid(repInfo);

                TriggerExecutionBlock executionBlock = new TriggerExecutionBlock(
                    string.Empty, projectGuid, repSpec.Name, repInfo.GUID, null);

                AddStandardVariableBlock(executionBlock, repSpec.Server);

                foreach (string path in repPaths)
                    executionBlock.Input.Add(path);

                executionBlock.Variables.Add("PLASTIC_COMMENT", comment);

                AddClientTriggerVariablesBlock(
                    executionBlock, wkInfo, repSpec);

                // Checkout has no merge links, so the before event gets the serialized form of an
                // empty link array for this repository.
                if (eventtype == EnumTriggerEventType.before)
                {
                    executionBlock.Variables.Add(
                        "PLASTIC_PENDING_MERGE_LINKS",
                        PendingMergeLinkStringSerializer.ConvertMergeLinksToString(
                            new PendingMergeLink[0],
                            repSpec.Name,
                            ResolveServer.ToDisplayString(repSpec.Server)));
                }

                // The message gets the full input path list, not only this repository's paths.
                HumanReadableMessage humanReadableMessage =
                    TriggerMessage.ForCheckOut(
                        eventtype,
                        comment,
                        paths,
                        repSpec,
                        UserInfo.Get().GetCurrentSEID().Data);

                TriggerRunner.ExecuteClientSideTriggers(eventtype, triggersToExecute, executionBlock,
                    mGetWebTriggerClient, humanReadableMessage);
            }
        }

        /// <summary>
        /// The repository comes from the first selector rule. When the selector can't be parsed,
        /// the default server from the client config is used, the type falls back to VCS, and the
        /// name and GUID are empty. Returns without running when neither yields a server.
        /// </summary>
        internal static void RunSetSelectorTriggers(
            EnumTriggerEventType eventtype,
            WorkspaceInfo wkInfo,
            string selector)
        {
            RepositorySpec repSpec = GetRepSpecFromSelector(selector);

            string server = repSpec == null ? GetDefaultServer() : repSpec.Server;

            if (string.IsNullOrEmpty(server))
                return;

            RepositoryInfo repInfo = repSpec == null ? null : GetRepositoryInfo(repSpec);
            RepositoryType type = repInfo == null ? RepositoryType.VCS : repInfo.Type;

            TriggerInfo[] triggersToExecute =
                CmConnection.Get().GetTriggerHandler(server).GetTriggerList(
                    EnumTriggerType.setselector,
                    eventtype,
                    type);

            if (triggersToExecute == null || triggersToExecute.Length == 0)
                return;

            string name = repSpec == null ? string.Empty : repSpec.Name;
            Guid projectGuid = ResolveProjectGuid(repInfo);
            TriggerExecutionBlock executionBlock = new TriggerExecutionBlock(
                    string.Empty, projectGuid, name, repInfo == null ? Guid.Empty : repInfo.GUID,
                    null);

            // A null repSpec passed on below only leaves out the global config path variable.
            AddStandardVariableBlock(executionBlock, server);

            executionBlock.Variables.Add("PLASTIC_WORKSPACE_NAME", wkInfo.Name);
            executionBlock.Variables.Add("PLASTIC_WORKSPACE_PATH", wkInfo.ClientPath);

            AddClientTriggerVariablesBlock(
                executionBlock, wkInfo, repSpec);

            // The raw selector text is the only input line.
            executionBlock.Input.Add(selector);

            HumanReadableMessage humanReadableMessage =
                TriggerMessage.ForSetSelector(
                    eventtype,
                    selector,
                    UserInfo.Get().GetCurrentSEID().Data);

            TriggerRunner.ExecuteClientSideTriggers(eventtype, triggersToExecute, executionBlock,
                mGetWebTriggerClient, humanReadableMessage);
        }

        /// <summary>
        /// Resolves the repository the same way as RunSetSelectorTriggers, but the workspace name
        /// is the block's first argument and the dynamic flag is "false".
        /// </summary>
        internal static void RunCreateWorkspaceTriggers(
            EnumTriggerEventType eventtype,
            WorkspaceInfo wkInfo,
            string selector)
        {
            RepositorySpec repSpec = GetRepSpecFromSelector(selector);

            string server = repSpec == null ? GetDefaultServer() : repSpec.Server;

            if (string.IsNullOrEmpty(server))
                return;

            RepositoryInfo repInfo = repSpec == null ? null : GetRepositoryInfo(repSpec);
            RepositoryType type = repInfo == null ? RepositoryType.VCS : repInfo.Type;

            TriggerInfo[] triggersToExecute =
                CmConnection.Get().GetTriggerHandler(server).GetTriggerList(
                    EnumTriggerType.mkworkspace,
                    eventtype,
                    type);

            if (triggersToExecute == null || triggersToExecute.Length == 0)
                return;

            string name = repSpec == null ? string.Empty : repSpec.Name;
            Guid projectGuid = ResolveProjectGuid(repInfo);
            TriggerExecutionBlock executionBlock = new TriggerExecutionBlock(
                wkInfo.Name, projectGuid, name, repInfo == null ? Guid.Empty : repInfo.GUID, null);

            AddStandardVariableBlock(executionBlock, server);

            executionBlock.Variables.Add("PLASTIC_WORKSPACE_NAME", wkInfo.Name);
            executionBlock.Variables.Add("PLASTIC_WORKSPACE_PATH", wkInfo.ClientPath);
            executionBlock.Variables.Add("PLASTIC_WORKSPACE_DYNAMIC", "false");

            AddClientTriggerVariablesBlock(
                executionBlock, wkInfo, repSpec);

            HumanReadableMessage humanReadableMessage =
                TriggerMessage.ForCreateWorkspace(
                    eventtype,
                    wkInfo,
                    UserInfo.Get().GetCurrentSEID().Data,
                    name,
                    server);

            TriggerRunner.ExecuteClientSideTriggers(eventtype, triggersToExecute, executionBlock,
                mGetWebTriggerClient, humanReadableMessage);
        }

        /// <summary>
        /// The repository comes from the initial tree spec instead of a selector. The original spec
        /// text is passed as a variable and the dynamic flag is "true".
        /// </summary>
        internal static void RunCreateDynamicWorkspaceTriggers(
            EnumTriggerEventType eventType,
            WorkspaceInfo wkInfo,
            RepObjectSpec initialTreeSpec,
            string initialTreeSpecStr)
        {
            // initialTreeSpec itself must not be null, only its repSpec may be.
            string server = initialTreeSpec.repSpec == null ?
                GetDefaultServer() : initialTreeSpec.repSpec.Server;

            if (string.IsNullOrEmpty(server))
                return;

            RepositorySpec repSpec = initialTreeSpec.repSpec;
            RepositoryInfo repInfo = repSpec == null ? null : GetRepositoryInfo(repSpec);
            RepositoryType type = repInfo == null ? RepositoryType.VCS : repInfo.Type;

            TriggerInfo[] triggersToExecute =
                CmConnection.Get().GetTriggerHandler(server).GetTriggerList(
                    EnumTriggerType.mkworkspace,
                    eventType,
                    type);

            if (triggersToExecute == null || triggersToExecute.Length == 0)
                return;

            string name = repSpec == null ? string.Empty : repSpec.Name;
            Guid projectGuid = ResolveProjectGuid(repInfo);

            TriggerExecutionBlock executionBlock = new TriggerExecutionBlock(
                wkInfo.Name,
                projectGuid,
                name,
                repInfo == null ? Guid.Empty : repInfo.GUID,
                null);

            AddStandardVariableBlock(executionBlock, server);

            executionBlock.Variables.Add("PLASTIC_WORKSPACE_NAME", wkInfo.Name);
            executionBlock.Variables.Add("PLASTIC_WORKSPACE_PATH", wkInfo.ClientPath);
            executionBlock.Variables.Add("PLASTIC_WORKSPACE_DYNAMIC", "true");
            executionBlock.Variables.Add("PLASTIC_WORKSPACE_INITIAL_TREE_SPEC", initialTreeSpecStr);

            AddClientTriggerVariablesBlock(
                executionBlock, wkInfo, repSpec);

            HumanReadableMessage humanReadableMessage =
                TriggerMessage.ForCreateDynamicWorkspace(
                    eventType,
                    wkInfo,
                    UserInfo.Get().GetCurrentSEID().Data,
                    name,
                    server);

            TriggerRunner.ExecuteClientSideTriggers(eventType, triggersToExecute, executionBlock,
                mGetWebTriggerClient, humanReadableMessage);
        }

        /// <summary>
        /// One instance is shared by every TriggerRunner call in this class.
        /// </summary>
        static readonly IGetWebTriggerClient mGetWebTriggerClient =
            new GetClientWebTriggerClient();

        /// <summary>
        /// Builds the block shared by before- and after-update triggers. It sets the update path as
        /// the first argument and adds variables for the start and end changesets and the end
        /// changeset's branch. repInfo must not be null.
        /// </summary>
        static TriggerExecutionBlock GetUpdateExecutionBlock(
            WorkspaceInfo wkInfo,
            string path,
            RepositoryInfo repInfo,
            long srcCsetId,
            long dstCsetId)
        {
            Guid projectGuid = ResolveProjectGuid(repInfo);

            TriggerExecutionBlock executionBlock = new TriggerExecutionBlock(
                path, projectGuid, repInfo.Name, repInfo.GUID, null);

            AddStandardVariableBlock(executionBlock, repInfo.Server);

            executionBlock.Variables.Add("PLASTIC_UPDATE_PATH", path);
            executionBlock.Variables.Add("PLASTIC_INITIAL_CHANGESET", srcCsetId.ToString());
            executionBlock.Variables.Add("PLASTIC_FINAL_CHANGESET", dstCsetId.ToString());
            executionBlock.Variables.Add("PLASTIC_FINAL_BRANCH", GetBranchNameFromChangesetId(repInfo, dstCsetId));

            AddClientTriggerVariablesBlock(
                executionBlock, wkInfo, repInfo.GetRepSpec());

            return executionBlock;
        }

        /// <summary>
        /// Looks up the changeset, then its branch, on the repository's server. A negative id or a
        /// missing changeset or branch gives an empty string, so dstCsetId -1 yields an empty final
        /// branch with no server call.
        /// </summary>
        static string GetBranchNameFromChangesetId(RepositoryInfo repInfo, long changesetId)
        {
            if (changesetId < 0)
                return string.Empty;

            ChangesetInfo changesetInfo = CmConnection.Get().GetItemHandler(repInfo.Server).GetChangesetInfo(repInfo.Id, changesetId);

            if (changesetInfo == null)
                return string.Empty;

            BranchInfo branchInfo = CmConnection.Get().GetBranchHandler(repInfo.Server).GetBranchInfo(repInfo.Id, changesetInfo.BranchId);

            if (branchInfo == null)
                return string.Empty;

            return branchInfo.BranchName;
        }

        /// <summary>
        /// Resolves the workspace root repository after invalidating the resolver cache. An
        /// unreachable-server error gives false with a null repInfo, and any other exception
        /// propagates.
        /// </summary>
        internal static bool TryGetServerFromPath(WorkspaceInfo wkInfo, out RepositoryInfo repInfo)
        {
            try
            {
                repInfo = GetServerFromPath(wkInfo, true);
                return true;
            }
            catch (Exception ex)
            {
                if (CmSocketError.IsUnreachableServerError(ex))
                {
                    repInfo = null;
                    return false;
                }

                throw;
            }
        }

        static RepositoryInfo GetServerFromPath(
            WorkspaceInfo wkInfo,
            bool bHasToClearRepCache)
        {
            IWorkspaceTreeHandler workspaceTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            if (bHasToClearRepCache)
                RepositorySpecResolverProvider.Invalidate();

            return workspaceTreeHandler.GetRepositoryFromPath(
                wkInfo, wkInfo.ClientPath);
        }

        static string GetDefaultServer()
        {
            return ClientConfig.Get().GetDefaultServer();
        }

        /// <summary>
        /// Parses the selector text and builds a repository spec from the first rule's name. A null
        /// selector, no rules, an empty name or any exception all give null, which sends callers to
        /// the default server.
        /// </summary>
        static RepositorySpec GetRepSpecFromSelector(string selector)
        {
            if (selector == null)
                return null;

            try
            {
                ISelectorHandler selectorHandler = CmConnection.Get().GetSelectorHandler();

                WorkspaceSelector workspaceSelector =
                    selectorHandler.GetSelectorFromText(selector, false);

                if (workspaceSelector == null || workspaceSelector.Selectors == null ||
                    workspaceSelector.Selectors.Length == 0)
                {
                    return null;
                }

                string repCloudSpec = workspaceSelector.Selectors[0].name;

                if (string.IsNullOrEmpty(repCloudSpec))
                    return null;

                SpecGenerator specGenerator = new SpecGenerator();

                RepositorySpec repSpec = specGenerator.GenRepositorySpec(
                    false, repCloudSpec, null);

                return repSpec == null ? null : repSpec;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A project repository's own GUID is its project GUID. Other repositories derive a project
        /// name from their name. If a repository by that name exists on the same server and is of
        /// project type, its GUID is returned, otherwise Guid.Empty, as for any lookup failure.
        /// </summary>
        static Guid ResolveProjectGuid(RepositoryInfo repInfo)
        {
            if (repInfo == null)
                return Guid.Empty;

            if (repInfo.Type == RepositoryType.Project)
                return repInfo.GUID;

            string projectName = CloudProjectRepository.GetProjectName(repInfo.Name);

            if (string.IsNullOrEmpty(projectName))
                return Guid.Empty;

            try
            {
                RepositoryInfo projectRepInfo =
                    CmConnection.Get().GetRepositoryHandler(
                        repInfo.GetRepSpec().Server).GetRepositoryInfo(projectName);

                return projectRepInfo.Type ==
                    RepositoryType.Project ? projectRepInfo.GUID : Guid.Empty;
            }
            catch (Exception)
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// The binary path and workspace path are always added. The global config path is added
        /// only when a spec is known, because it comes from that spec's server folder.
        /// </summary>
        static void AddClientTriggerVariablesBlock(
            TriggerExecutionBlock block,
            WorkspaceInfo wkInfo,
            RepositorySpec repSpec)
        {
            block.TriggerVariables.Add("PLASTIC_BIN_PATH", GetClientExecutionPath());
            block.TriggerVariables.Add("WKSPACE_PATH", wkInfo.ClientPath);

            if (repSpec == null)
                return;

            block.TriggerVariables.Add(
                "GLOBAL_CONFIG_PATH",
                GlobalConfigPath.GetServerConfigWorkspacePath(
                    GlobalConfigPath.GetServerFolder(repSpec)));
        }

        static RepositoryInfo GetRepositoryInfo(RepositorySpec repSpec)
        {
            return RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
        }

        /// <summary>
        /// Directory of the running assembly, given to triggers as the binary path.
        /// </summary>
        static string GetClientExecutionPath()
        {
            return Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Serializes each repository's links with its name and display server, joined by ';'. Two
        /// repositories give "first;second" with no trailing separator, and null or empty input
        /// gives an empty string.
        /// </summary>
        static string SerializePendingMergeLinks(PendingMergeLinksWithRepository[] mergeLinks)
        {
            if (mergeLinks == null || mergeLinks.Length == 0)
                return string.Empty;

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < mergeLinks.Length; i++)
            {
                sb.Append(PendingMergeLinkStringSerializer.ConvertMergeLinksToString(
                    mergeLinks[i].MergeLinks,
                    mergeLinks[i].RepInfo.Name,
                    ResolveServer.ToDisplayString(mergeLinks[i].RepInfo.Server)));

                // The separator goes only between entries, never after the last one.
                if (i < mergeLinks.Length - 1)
                    sb.Append(";");
            }

            return sb.ToString();
        }
    }
}
