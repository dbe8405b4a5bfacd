/*
 * Creates, edits and reads xlinks in a workspace, and adds or removes their branch expansion
 * rules. Edits build a new ClientXlink, validate it against the current one read through the
 * workspace tree handler, and pass it to the operations handler only when something changed. Rule
 * specs are parsed by a lazily created XlinkRulesParser and merged into or removed from a copy of
 * the current list, and the update is skipped when the list length is unchanged. FillRepInfo
 * replaces the repository name or server with the parent's when the xlink is marked relative.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Path = System.IO.Path;

namespace Codice.Client.BaseCommands
{
    public class XLinkCmdImpl : CmdImpl
    {
        /// <summary>
        /// Input for CreateXlink and EditXlink. parentRepInfo is read only when bRelativeRepository
        /// or bRelativeServer is set, and expansionRules may be null.
        /// </summary>
        public class XlinkParams
        {
            public WorkspaceInfo wkInfo;
            public string path;
            public string rootPath;
            public ChangesetSpec csetSpec;
            public bool bWritable;
            public bool bRelativeRepository;
            public bool bRelativeServer;
            public RepositoryInfo parentRepInfo;
            public IList<ExpansionRule> expansionRules;
        }

        public XLinkCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        /// <summary>
        /// Builds a new xlink with a fresh GUID, named after the last segment of path. RepSpec is
        /// assigned before FillRepInfo because FillRepInfo reads it to keep the parts that are not
        /// relative. After the operations handler records the xlink, the directory at path is
        /// created if it is missing.
        /// </summary>
        public ClientXlink CreateXlink(XlinkParams param)
        {
            IOperationsHandler operationHandler = CmConnection.Get().GetOperationsHandler();

            ClientXlink clientXlink = new ClientXlink();
            clientXlink.GUID = Guid.NewGuid();
            clientXlink.Name = Path.GetFileName(param.path);
            clientXlink.RepSpec = param.csetSpec.repSpec;
            clientXlink.Root = param.rootPath;
            clientXlink.Writable = param.bWritable;
            FillRepInfo(param, clientXlink);
            clientXlink.ExpansionRules = param.expansionRules;
            XlinkChangesetUpdater.UpdateXlinkTargetCset(clientXlink, param.csetSpec.csNumber);

            operationHandler.CreateXlink(param.wkInfo, param.path, clientXlink, -1);

            if (!BaseServices.DirectoryExists(param.path))
                BaseServices.CreateDirectory(param.path);

            return clientXlink;
        }

        public ClientXlink EditXlink(XlinkParams param)
        {
            IWorkspaceTreeHandler workspaceTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            ClientXlink currentXlink = workspaceTreeHandler.GetXlinkFromPath(param.wkInfo, param.path);

            if (currentXlink == null)
                throw new CmException("CANNOT_EDIT_XLINK", param.path);

            // An edit may not switch between writable and read-only or change the root; both
            // checks compare against the xlink currently stored at the path.
            if (currentXlink.Writable != param.bWritable)
                throw new CmException("CANNOT_EDIT_XLINK_TYPE");

            if (currentXlink.Root != param.rootPath)
                throw new CmClientException("CANNOT_EDIT_XLINK_ROOT");

            // The GUID is carried over from the current xlink, so the edit changes that link's
            // target and rules instead of creating a new link.
            ClientXlink newXlink = new ClientXlink();
            newXlink.GUID = currentXlink.GUID;
            newXlink.Name = Path.GetFileName(param.path);
            newXlink.Root = param.rootPath;
            newXlink.Writable = param.bWritable;
            newXlink.RepSpec = param.csetSpec.repSpec;
            FillRepInfo(param, newXlink);
            XlinkChangesetUpdater.UpdateXlinkTargetCset(newXlink, param.csetSpec.csNumber);

            newXlink.ExpansionRules = param.expansionRules;

            // When the caller gives no rules, the current ones are copied so that an edit of the
            // changeset alone keeps them. An empty list from the caller still replaces them.
            if (newXlink.ExpansionRules == null && currentXlink.ExpansionRules != null)
                newXlink.ExpansionRules = new List<ExpansionRule>(currentXlink.ExpansionRules);

            // If nothing differs, the current xlink is returned and the operations handler is not
            // called.
            if (!XlinkChangedChecker.IsChanged(currentXlink, newXlink))
                return currentXlink;

            // On a partial workspace, a change of target changeset on a writable xlink is refused
            // in two cases: the new target is on the same branch as the old one, or the
            // workspace's working branch at the path is the target of the current working rule.
            if (newXlink.Writable)
            {
                if (newXlink.ChangesetGuid != currentXlink.ChangesetGuid && IsOnPartialWorkspace(param.wkInfo))
                {
                    if (IsTargetOnSameBranch(newXlink, currentXlink))
                    {
                        throw new CmClientException("PARTIAL_WK_WXLINK_CANNOT_BE_EDITED_TARGET_ON_SAME_BR", param.path);
                    }

                    if (IsWorkingBranchExpanded(param.wkInfo, param.path, currentXlink.ExpansionRules))
                    {
                        throw new CmClientException("PARTIAL_WK_WXLINK_CANNOT_BE_EDITED_TARGET_ON_EXPANDED_BR", param.path);
                    }
                }
            }

            IOperationsHandler operationHandler = CmConnection.Get().GetOperationsHandler();

            operationHandler.EditXlink(param.wkInfo, param.path, newXlink);

            return newXlink;
        }

        public ClientXlink GetXlink(WorkspaceInfo wkInfo, string xlinkPath)
        {
            IWorkspaceTreeHandler workspaceTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            ClientXlink clientXlink = workspaceTreeHandler.GetXlinkFromPath(wkInfo, xlinkPath);
            if (clientXlink == null)
                throw new CmClientException("IS_NOT_AN_XLINK", xlinkPath);

            return clientXlink;
        }

        /// <summary>
        /// Rules are parsed as user-defined and merged into a copy of the current list. Exact
        /// duplicates are skipped, and a second target for an existing source branch throws.
        /// Example: current rules [A→X] and specs A→X and B→Y give [A→X, B→Y]; the count is 2
        /// against 1, so the update is sent and its returned xlink is the result.
        /// </summary>
        public ClientXlink AddXlinkExpansionRules(WorkspaceInfo wkInfo, string xlinkPath, IList<string> rulesSpecs,
            RepositoryInfo parentRepInfo)
        {
            ClientXlink xlink = GetXlink(wkInfo, xlinkPath);

            if (!xlink.Writable)
                throw new CmException("CANNOT_EDIT_XLINK", xlinkPath);

            // No specs means nothing to add, so the stored xlink is returned unchanged.
            if (rulesSpecs == null || rulesSpecs.Count == 0)
                return xlink;

            RepositorySpec parentRepSpec = parentRepInfo.GetRepSpec();

            IList<ExpansionRule> rulesToAdd = GetRulesParser().GetExpansionRules(
                rulesSpecs, parentRepSpec, xlink.RepSpec, true, null);

            List<ExpansionRule> rules = xlink.ExpansionRules == null ?
                new List<ExpansionRule>() : new List<ExpansionRule>(xlink.ExpansionRules);

            AddRules(rules, rulesToAdd, parentRepSpec, xlink.RepSpec);

            // Equal counts mean every parsed rule was already present. A null current list always
            // leads to an update, since at least one rule was added.
            if (xlink.ExpansionRules != null && xlink.ExpansionRules.Count == rules.Count)
                return xlink;

            IOperationsHandler operationHandler = CmConnection.Get().GetOperationsHandler();

            return operationHandler.UpdateXlinkExpansionRules(wkInfo, xlinkPath, rules);
        }

        /// <summary>
        /// Each parsed rule removes at most one matching entry, matched on source and target branch
        /// only. If nothing matched, the count is unchanged and no update is sent.
        /// </summary>
        public ClientXlink RemoveXlinkExpansionRules(WorkspaceInfo wkInfo, string xlinkPath, IList<string> rulesSpecs,
            RepositoryInfo parentRepInfo)
        {
            ClientXlink xlink = GetXlink(wkInfo, xlinkPath);

            if (!xlink.Writable)
                throw new CmException("CANNOT_EDIT_XLINK", xlinkPath);

            if (xlink.ExpansionRules == null || xlink.ExpansionRules.Count == 0)
                return xlink;

            if (rulesSpecs == null || rulesSpecs.Count == 0)
                return xlink;

            // Rules are parsed as not user-defined, but RemoveRule does not look at that flag when
            // matching.
            IList<ExpansionRule> rulesToRemove = GetRulesParser().GetExpansionRules(
                rulesSpecs, parentRepInfo.GetRepSpec(), xlink.RepSpec, false, null);

            List<ExpansionRule> rules = new List<ExpansionRule>(xlink.ExpansionRules);

            RemoveRules(rules, rulesToRemove);

            if (rules.Count == xlink.ExpansionRules.Count)
                return xlink;

            IOperationsHandler operationHandler = CmConnection.Get().GetOperationsHandler();

            return operationHandler.UpdateXlinkExpansionRules(wkInfo, xlinkPath, rules);
        }

        XlinkRulesParser GetRulesParser()
        {
            if (mRulesParser == null)
                mRulesParser = new XlinkRulesParser();

            return mRulesParser;
        }

        void AddRules(List<ExpansionRule> rules, IList<ExpansionRule> rulesToAdd,
            RepositorySpec parentRepSpec, RepositorySpec targetRepSpec)
        {
            foreach (ExpansionRule ruleToAdd in rulesToAdd)
                AddRule(rules, ruleToAdd, parentRepSpec, targetRepSpec);
        }

        /// <summary>
        /// Only the first rule with the same source branch decides: the same target means the rule
        /// is already present, and a different target throws. Because rules grows as specs are
        /// processed, two specs in one call for the same source branch with different targets also
        /// throw.
        /// </summary>
        void AddRule(List<ExpansionRule> rules, ExpansionRule ruleToAdd,
            RepositorySpec parentRepSpec, RepositorySpec targetRepSpec)
        {
            foreach (ExpansionRule rule in rules)
            {
                if (rule.Branch != ruleToAdd.Branch)
                    continue;

                if (rule.TargetBranch != ruleToAdd.TargetBranch)
                    throw BuildTwoRulesForSameBranchError(rule, ruleToAdd, parentRepSpec, targetRepSpec);

                return;
            }

            rules.Add(ruleToAdd);
        }

        void RemoveRules(List<ExpansionRule> rules, IList<ExpansionRule> rulesToRemove)
        {
            foreach (ExpansionRule ruleToRemove in rulesToRemove)
                RemoveRule(rules, ruleToRemove);
        }

        /// <summary>
        /// Scans from the end and removes only the last matching rule; any earlier duplicate stays.
        /// </summary>
        void RemoveRule(List<ExpansionRule> rules, ExpansionRule ruleToRemove)
        {
            for (int i = rules.Count - 1; i >= 0; i--)
            {
                ExpansionRule rule = rules[i];
                if (rule.Branch != ruleToRemove.Branch)
                    continue;

                if (rule.TargetBranch != ruleToRemove.TargetBranch)
                    continue;

                rules.RemoveAt(i);
                return;
            }
        }

        /// <summary>
        /// Branch names are resolved for the message, and the GUID text is used when a branch
        /// cannot be found; each branch is formatted as br:name@repository. The arguments are the
        /// parent branch, then the new target, then the existing target.
        /// </summary>
        CmClientException BuildTwoRulesForSameBranchError(ExpansionRule rule, ExpansionRule ruleToAdd,
            RepositorySpec parentRepSpec, RepositorySpec targetRepSpec)
        {
            BranchResolver branchResolver = new BranchResolver();

            BranchInfo parentBranchInfo = branchResolver.GetBranchInfo(parentRepSpec, rule.Branch);
            BranchInfo targetBranchInfo1 = branchResolver.GetBranchInfo(targetRepSpec, rule.TargetBranch);
            BranchInfo targetBranchInfo2 = branchResolver.GetBranchInfo(targetRepSpec, ruleToAdd.TargetBranch);

            string parentBranch = string.Format("br:{0}@{1}",
                parentBranchInfo == null ? rule.Branch.ToString() : parentBranchInfo.Name,
                parentRepSpec.ToDisplayString());

            string targetBranch1 = string.Format("br:{0}@{1}",
                targetBranchInfo1 == null ? rule.TargetBranch.ToString() : targetBranchInfo1.Name,
                targetRepSpec.ToDisplayString());

            string targetBranch2 = string.Format("br:{0}@{1}",
                targetBranchInfo2 == null ? ruleToAdd.TargetBranch.ToString() : targetBranchInfo2.Name,
                targetRepSpec.ToDisplayString());

            return new CmClientException("TWO_RULES_FOR_SAME_BRANCH_ERROR",
                parentBranch, targetBranch2, targetBranch1);
        }

        /// <summary>
        /// The relative flags replace only the repository name or the server with the parent's,
        /// keeping the other part of the current RepSpec. Example: current name lib on server s1
        /// and parent on s2 with only bRelativeServer gives lib on s2. parentRepInfo must be set
        /// when either flag is true.
        /// </summary>
        void FillRepInfo(XlinkParams param, ClientXlink xlink)
        {
            xlink.RepSpec = CM.Common.RepositorySpec.BuildFromNameAndResolvedServer(
                param.bRelativeRepository ? param.parentRepInfo.Name : xlink.RepSpec.Name,
                param.bRelativeServer ? param.parentRepInfo.Server : xlink.RepSpec.Server);
            xlink.RelativeRepository = param.bRelativeRepository;
            xlink.RelativeServer = param.bRelativeServer;
        }

        /// <summary>
        /// The working rule is the first rule not defined by a user. The result is true only when
        /// the workspace's working branch at the xlink path is that rule's target branch; no rules,
        /// no working rule or no working branch give false.
        /// </summary>
        static bool IsWorkingBranchExpanded(WorkspaceInfo wkInfo, string xlinkPath, IList<ExpansionRule> expansionRules)
        {
            ExpansionRule rule = GetWorkingRule(expansionRules);

            if (rule == null)
                return false;

            BranchInfo branchInfo = CmConnection.Get().GetWorkspaceTreeHandler().TryGetWorkingBranch(
                wkInfo, xlinkPath);

            if (branchInfo == null)
                return false;

            return branchInfo.GUID == rule.TargetBranch;
        }

        static ExpansionRule GetWorkingRule(IList<ExpansionRule> expansionRules)
        {
            if (expansionRules == null)
                return null;

            foreach (ExpansionRule rule in expansionRules)
            {
                if (!rule.bIsUserDefined)
                    return rule;
            }

            return null;
        }

        /// <summary>
        /// Targets in different repositories never count as the same branch, and the result is also
        /// false if either target changeset cannot be resolved.
        /// </summary>
        static bool IsTargetOnSameBranch(ClientXlink newXlink, ClientXlink currentXlink)
        {
            if (!newXlink.RepSpec.Equals(currentXlink.RepSpec))
                return false;

            ChangesetInfo currentChangesetInfo = GetTargetChangesetInfo(currentXlink);

            ChangesetInfo newChangesetInfo = GetTargetChangesetInfo(newXlink);

            if (currentChangesetInfo == null || newChangesetInfo == null)
                return false;

            return currentChangesetInfo.BranchId == newChangesetInfo.BranchId;
        }

        /// <summary>
        /// Resolves the repository through the spec resolver, then asks the item handler of that
        /// repository's server for the changeset by its GUID.
        /// </summary>
        static ChangesetInfo GetTargetChangesetInfo(ClientXlink xlink)
        {
            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(xlink.RepSpec);

            return CmConnection.Get().GetItemHandler(repInfo.Server).
                GetChangesetInfo(repInfo.Id, xlink.ChangesetGuid);
        }

        /// <summary>
        /// Whether the workspace counts as partial is decided by the tree handler's
        /// IsGameUIWorkspace check.
        /// </summary>
        static bool IsOnPartialWorkspace(WorkspaceInfo wkInfo)
        {
            return CmConnection.Get().GetWorkspaceTreeHandler().IsGameUIWorkspace(wkInfo);
        }

        /// <summary>
        /// Created on first use by GetRulesParser and reused for later calls on the same instance.
        /// </summary>
        XlinkRulesParser mRulesParser;
    }
}
