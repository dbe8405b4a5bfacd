/*
 * Reads, checks, stores and resolves a workspace's selector text, which picks the repository,
 * branch and changeset the workspace loads. Text is parsed by SelectorManager, usually translated
 * to an equivalent selector, and then handed to SelectorSolver to find the target repository,
 * changeset or tree content for a path. The stored text lives in WorkspaceDataStore. SetSelector
 * writes it, checks that the target can be loaded, and writes the old text back if anything fails.
 * SwitchWorkspaceSelector builds new text from the current text plus switch entries without
 * storing it, and UpdateSelectorChangeset chains that with SetSelector.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Antlr.Runtime;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Selectors;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer;
using Codice.CM.WorkspaceServer.SelectorSwitcher;
using Codice.CM.WorkspaceServer.Tree;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Common.WkTree;
using Codice.Client.Selector;

namespace Codice.CM.WorkspaceServer
{
    public class SelectorHandler : ISelectorHandler
    {
        /// <summary>
        /// Lazily creates one shared instance on first call and returns it on every later call.
        /// </summary>
        public static SelectorHandler Get()
        {
            if (mInstance == null)
                mInstance = new SelectorHandler();

            return mInstance;
        }

        public WorkspaceSelector SetSelector(WorkspaceInfo wkInfo, string selectorText)
        {
            CmAssert.CheckForNullParams(selectorText, wkInfo);

            // Parsing and CheckSelector run before anything is stored, so malformed text or a bad
            // repository throws while the old selector is still in place.
            WorkspaceSelector selector = GetSelectorFromText(selectorText, true);

            string oldSelectorText = GetSelectorText(wkInfo);
            // The new text is stored before the target is checked. If the check or the tree
            // initialization throws, the catch block writes the previous text back and rethrows,
            // so a failed switch leaves the stored selector as it was.
            WorkspaceDataStore.Get().SaveSelector(wkInfo, selectorText);

            try
            {
                CheckSelectorTarget(wkInfo, selector);
                WorkspaceTreeCache.GetWorkspaceTree(wkInfo).
                    InitializeIfNeeded();
                return selector;
            }
            catch (Exception ex)
            {
                log.Error("Error setting selector: " + ex.Message + ex.StackTrace);
                WorkspaceDataStore.Get().SaveSelector(wkInfo, oldSelectorText);
                throw;
            }
        }

        public WorkspaceSelector GetSelectorFromText(
            string selectorText,
            bool bEquiv)
        {
            WorkspaceSelector selector = SelectorManager.ParseSelector(selectorText);

            // With bEquiv set, the parsed selector is replaced by its translated equivalent before
            // it is checked, so the checks apply to the form the solver will use.
            if (bEquiv)
                selector = SelectorTranslator.GetEquivalentSelector(selector);

            CheckSelector(selector);

            return selector;
        }

        public WorkspaceSelector GetSelector(WorkspaceInfo wkInfo, bool bEquivalent)
        {
            string selectorText = WorkspaceDataStore.Get().GetSelector(wkInfo);

            // An empty stored text means the workspace has no selector, and callers get null
            // rather than a parse of empty text.
            if (selectorText == string.Empty)
                return null;

            WorkspaceSelector selector = SelectorManager.ParseSelector(selectorText);

            if (!bEquivalent)
            {
                return selector;
            }

            return SelectorTranslator.GetEquivalentSelector(selector);
        }

        public string GetSelectorText(WorkspaceInfo wkInfo)
        {
            return WorkspaceDataStore.Get().GetSelector(wkInfo);
        }

        public string SwitchWorkspaceSelector(
            WorkspaceInfo wkInfo,
            SwitchToSelectorEntry[] entries)
        {
            string selectorText = GetSelectorText(wkInfo);

            // The current text is read first, but an empty or null entry list is refused before
            // any parsing happens.
            if (entries == null || entries.Length == 0)
                throw new CmClientException("ERROR_NO_REPOSITORIES_FOUND");

            SwitchSelector swSelector = new SwitchSelector(
                selectorText);

            Hashtable switchRules = SwitchRulesCreator.CreateRules(
                swSelector.GetSelector(), entries);

            // Returns the switched selector text only; storing it is left to the caller, for
            // example UpdateSelectorChangeset passes it to SetSelector.
            return swSelector.Switch(switchRules);
        }

        public RepositorySpec GetRepositorySpec(WorkspaceInfo wkInfo)
        {
            // Any failure, such as a missing or unparsable selector, turns into a null result
            // instead of an exception.
            try
            {
                WorkspaceSelector selector = GetSelector(wkInfo, false);
                string repName = GetRepositoryName(selector);

                if (repName == null)
                    return null;

                return mSpecGenerator.GenRepositorySpec(
                    false, repName, null);
            }
            catch
            {
                return null;
            }
        }

        string GetRepositoryName(WorkspaceSelector selector)
        {
            // Returns null for a missing selector, missing rule array or missing first rule;
            // otherwise the repository name of the first rule is used.
            if (selector == null ||
                selector.Selectors == null ||
                selector.Selectors.Length < 1 ||
                selector.Selectors[0] == null)
                return null;

            return selector.Selectors[0].name;
        }

        public long GetTargetChangeset(WorkspaceInfo wkInfo)
        {
            // The equivalent selector is used, and a workspace without a selector raises
            // NO_SELECTOR_ON_WKS rather than returning a value.
            WorkspaceSelector selector = GetSelector(wkInfo, true);

            CmAssert.CheckCmNull(selector, "NO_SELECTOR_ON_WKS",
                wkInfo.Id);

            return GetTargetChangeset(selector);
        }

        public long GetTargetChangeset(WorkspaceSelector selector)
        {
            SelectorSolver solver = new SelectorSolver(
                selector, SelectorFlags.None);

            // The target changeset is solved at the workspace root path "/".
            return solver.GetTargetChangeset("/");
        }

        public RepositoryInfo GetTargetRepInfo(WorkspaceInfo wkInfo)
        {
            WorkspaceSelector selector = GetSelector(wkInfo, true);

            CmAssert.CheckCmNull(selector, "NO_SELECTOR_ON_WKS",
                wkInfo.Id);

            return GetTargetRepInfo(selector);
        }

        public RepositoryInfo GetTargetRepInfo(
            WorkspaceSelector selector)
        {
            SelectorSolver solver = new SelectorSolver(
                selector, SelectorFlags.None);

            return solver.GetTargetRepInfo("/");
        }

        public RepositorySpec GetTargetRepSpec(
            WorkspaceSelector selector)
        {
            // A null selector or one without rules gives null; a selector with more than one rule
            // is rejected, and otherwise the spec comes from the first rule's repository name.
            if (selector == null || selector.Selectors.Length == 0)
                return null;

            if (selector.Selectors.Length > 1)
                throw new NotSupportedException(
                    "Multiple rules selector is not supported");

            return GetSelectorRepSpec(selector.Selectors[0].name);
        }

        public BranchInfo GetTargetBranchInfo(WorkspaceSelector selector)
        {
            SelectorSolver solver = new SelectorSolver(
                selector, SelectorFlags.None);

            return solver.GetTargetBranchInfo("/");
        }

        public TreeContent GetSelectorContent(
            string selectorText,
            string cmPath, SelectorFlags flags)
        {
            int startTime = Environment.TickCount;

            WorkspaceSelector selector = SelectorManager.ParseSelector(
                selectorText);

            // Unlike GetWorkspaceSelectorContent, this works on free selector text rather than
            // stored text, and it passes no cloaked-rules loader.
            WorkspaceSelector selectorEquiv = SelectorTranslator.
                GetEquivalentSelector(selector);

            SelectorSolver solver = new SelectorSolver(
                selectorEquiv, flags);

            TreeContent result = solver.GetSelectorContent(
                cmPath, null);

            mUpdatePerf.DebugFormat("SelectorHandler-GetSelectorContent: {0} ms",
                Environment.TickCount - startTime);

            return result;
        }

        public TreeContent GetWorkspaceSelectorContent(
            WorkspaceInfo wkInfo,
            string cmPath,
            SelectorFlags flags)
        {
            return GetWorkspaceSelectorCloakedContent(
                wkInfo,
                cmPath,
                flags,
                null);
        }

        public TreeContent GetWorkspaceSelectorCloakedContent(
            WorkspaceInfo wkInfo,
             string cmPath,
             SelectorFlags flags,
             ICloakedRulesLoader cloakedRulesLoader)
        {
            // The stored selector is read untranslated, because the overload it calls does the
            // translation itself.
            WorkspaceSelector selector = GetSelector(wkInfo, false);

            CmAssert.CheckCmNull(selector, "NO_SELECTOR_ON_WKS",
                wkInfo.Id);

            return GetWorkspaceSelectorCloakedContent(
                wkInfo,
                selector,
                cmPath,
                flags,
                cloakedRulesLoader);
        }

        public TreeContent GetWorkspaceSelectorCloakedContent(
            WorkspaceInfo wkInfo,
            WorkspaceSelector selector,
            string cmPath,
            SelectorFlags flags,
            ICloakedRulesLoader cloakedRulesLoader)
        {
            int startTime = Environment.TickCount;

            try
            {
                WorkspaceTree wkTree = WorkspaceTreeCache.
                    GetWorkspaceTree(wkInfo);

                WorkspaceSelector selectorEquiv = SelectorTranslator.
                    GetEquivalentSelector(selector);

                SelectorSolver solver = new SelectorSolver(
                    selectorEquiv, flags);

                // The root path is solved directly without looking up a mount point.
                if (cmPath == "/")
                    return solver.GetSelectorContent("/", cloakedRulesLoader);

                // Paths below the root may sit inside an xlinked mount point, which the main
                // selector cannot solve. In that case the xlink's repository and changeset are
                // used with the path made relative to the mount point.
                MountPointWithPath mountPoint =
                    wkTree.GetMountPointFromCmPath(cmPath);

                // if the actual path is in the WorkspaceRoot mount point

                if (mountPoint.IsWorkspaceRoot)
                    return solver.GetSelectorContent(
                        cmPath, cloakedRulesLoader);

                ClientXlink xlink = wkTree.GetXlinkForMountPoint(mountPoint);

                return SelectorSolver.GetSelectorContent(
                    mountPoint,
                    RepositorySpecResolverProvider.Get().GetRepInfo(xlink.RepSpec),
                    xlink.ChangesetId,
                    mountPoint.GetRelativeCmPath(cmPath),
                    (flags & SelectorFlags.ShowCheckedOutChanges) == SelectorFlags.ShowCheckedOutChanges,
                    cloakedRulesLoader);
            }
            finally
            {
                // Sits in finally so the elapsed time is logged even when solving throws.
                mUpdatePerf.DebugFormat("SelectorHandler-GetSelectorContent: {0} ms",
                    Environment.TickCount - startTime);
            }
        }

        public RevisionInfo WkGetSelectorRevisionInfo(
            WorkspaceInfo wkInfo,
            string path)
        {
            CmAssert.CheckForEmptyStringParam(path);

            CmAssert.CheckCmNull(wkInfo, "ISNOT_WK", path);

            // This selector only serves the null check; GetWorkspaceSelectorContent reads the
            // stored selector again.
            WorkspaceSelector selector = GetSelector(wkInfo, true);

            CmAssert.CheckCmNull(selector, "NO_SELECTOR_ON_WKS",
                wkInfo.Id);

            // The client path is cleaned and converted into a repository path relative to the
            // workspace's client root before the tree lookup.
            string cmPath = WorkspacePath.ClientToCM(
                WorkspacePath.GetCleanWorkspacePath(path),
                wkInfo.ClientPath);

            TreeContent content = GetWorkspaceSelectorContent(
                wkInfo, cmPath, Codice.Client.Commands.SelectorFlags.None);

            // Returns null when nothing is loaded for the path; otherwise it returns the revision
            // at the top of the returned tree.
            if (content == null || content.Tree == null)
                return null;

            return content.Tree.RevInfo;
        }

        public RepositorySpec GetSelectorRepSpec(string repository)
        {
            return mSpecGenerator.GenRepositorySpec(
                false, repository, null);
        }

        public RepositoryInfo GetSelectorRepository(string repository)
        {
            RepositorySpec repSpec = GetSelectorRepSpec(repository);

            if (repSpec == null)
                return null;

            return RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
        }

        internal WorkspaceTreeNode GetCsetZeroRootForSelector(WorkspaceSelector selector)
        {
            // Builds a workspace node for the root item of changeset 0 in the selector's target
            // repository. The three checks throw distinct errors for a missing selector, an
            // unresolvable repository and a root that cannot be loaded.
            if (selector == null)
                throw new CmException("NO_SELECTOR_ON_WKS");

            SelectorSolver solver = new SelectorSolver(
                selector, SelectorFlags.None);

            RepositoryInfo repInfo = solver.GetTargetRepInfo("/");

            if (repInfo == null)
                throw new CmClientException("SELECTOR_REP_NOT_FOUND");

            RevisionInfo revInfo = GetInitialRootRevInfo(repInfo);

            if (revInfo == null)
                throw new CmClientException("SELECTOR_CSET_ZERO_ROOT_CANNOT_BE_LOADED");

            return WorkspaceNodeBuilder.CreateStandardNode(
                repInfo.GetRepSpec(), revInfo, null, string.Empty, -1);
        }

        void CheckSelectorTarget(WorkspaceInfo wkInfo, WorkspaceSelector selector)
        {
            // check selector is not empty

            if (selector == null)
                throw new CmException("MSG_NO_SELECTOR", wkInfo.ClientPath);

            SelectorSolver solver = new SelectorSolver(
                selector, SelectorFlags.None);

            // check repository + server exist

            RepositoryInfo repInfo = solver.GetTargetRepInfo("/");

            if (repInfo == null)
                throw new CmClientException("SELECTOR_REP_NOT_FOUND");

            // check the changeset exists and can be loaded

            long csetId = solver.GetTargetChangeset("/");

            if (csetId == -1)
                throw new CmException("CANT_LOAD_ROOT_ITEM");

            MountPointWithPath mountPoint = MountPointWithPath.
                BuildWorkspaceRootMountPoint(repInfo);

            // Loads the root content without checked-out changes first and returns if a tree comes
            // back. Otherwise it retries with them included and fails only if both attempts give
            // no tree.
            TreeContent content = SelectorSolver.GetSelectorContent(
                mountPoint, repInfo, csetId, "/", false,
                null);

            if (content != null && content.Tree != null)
                return;

            content = SelectorSolver.GetSelectorContent(
                mountPoint, repInfo, csetId, "/", true,
                null);

            if (content == null || content.Tree == null)
                throw new CmClientException("SELECTOR_TREE_CONTENT_CANNOT_BE_LOADED");
        }

        public void UpdateSelectorChangeset(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            long previousChangeset,
            long newChangeset)
        {
            // Collects a switch entry for every item rule whose repository name starts with
            // repInfo.Name and whose changeset text equals previousChangeset. For example, with
            // previous 12 and new 15, a rule with changeset "12" becomes an entry with "15". The
            // match is on text, so "012" would not match.
            WorkspaceSelector selector = GetSelector(wkInfo, false);

            List<SwitchToSelectorEntry> switchEntries =
                new List<SwitchToSelectorEntry>();

            foreach (RepositorySelector selectorDefinition in selector.Selectors)
            {
                if (selectorDefinition.items == null)
                    continue;

                if (!selectorDefinition.name.StartsWith(repInfo.Name))
                    continue;

                foreach (ItemSelector itemSelector in selectorDefinition.items)
                {
                    if (itemSelector.branch == null)
                        continue;

                    if (string.IsNullOrEmpty(itemSelector.branch.changeset))
                        continue;

                    if (itemSelector.branch.changeset != previousChangeset.ToString())
                        continue;

                    switchEntries.Add(new SwitchToChangesetSelectorEntry(
                        repInfo,
                        itemSelector.branch.name,
                        newChangeset.ToString()));
                }
            }

            // When nothing matched, the stored selector is left untouched; otherwise the switched
            // text goes through SetSelector, which checks it and stores it.
            if (switchEntries.Count > 0)
            {
                string selectorText = SwitchWorkspaceSelector(
                    wkInfo, switchEntries.ToArray());

                SetSelector(wkInfo, selectorText);
            }
        }

        RevisionInfo GetInitialRootRevInfo(RepositoryInfo repInfo)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            // Requests the tree of changeset 0 at "/" from the repository's server and returns the
            // root revision, or null when no tree comes back.
            TreeNode treeNode = itemHandler.GetChangesetTree(
                repInfo.Id,
                0,
                "/",
                TreeOptions.None);

            if (treeNode == null)
                return null;

            return treeNode.RevInfo;
        }

        void CheckSelector(WorkspaceSelector selector)
        {
            // Enforces the rules a stored selector must meet: exactly one repository rule with a
            // non-empty name that resolves to a repository, at most one item path, no mount point,
            // and a reachable server.
            if (selector.Selectors.Length == 0)
                throw new IncorrectSelectorException(
                    "INCORRECT_SELECTOR_NO_RULE");

            if (selector.Selectors.Length > 1)
                throw new IncorrectSelectorException(
                    "INCORRECT_SELECTOR_MULTIPLE_RULES");

            RepositorySelector requestedRepSel = selector.Selectors[0];

            if (requestedRepSel.name == null || requestedRepSel.name == string.Empty)
                throw new IncorrectSelectorException(
                    "INCORRECT_SELECTOR_PARAM_REPNAME_CANT_BE_EMPTY");

            RepositoryInfo requestedRepository =
                GetSelectorRepository(requestedRepSel.name);

            if (requestedRepository == null)
                throw new IncorrectSelectorException(
                    "INCORRECT_SELECTOR_PARAM_REP_DOESNTEXIST",
                    GetSelectorRepositoryForDisplay.FromSelectorName(
                        requestedRepSel.name));

            if (requestedRepSel.items.Length > 1)
                throw new IncorrectSelectorException(
                    "INCORRECT_SELECTOR_ERROR_MULTIPLE_PATHS_FOR_REP",
                    GetSelectorRepositoryForDisplay.FromSelectorName(
                        requestedRepSel.name));

            if (!string.IsNullOrEmpty(requestedRepSel.mount))
                throw new IncorrectSelectorException(
                    "INCORRECT_SELECTOR_PARAM_INVALID_MOUNT_POINT",
                    GetSelectorRepositoryForDisplay.FromSelectorName(
                        requestedRepSel.name),
                    requestedRepSel.mount);

            try
            {
                // The result is discarded; the call only probes the server, and any exception from
                // it is reported as an unreachable server naming the server and repository.
                CmConnection.Get().GetRepositoryHandler(
                    requestedRepository.Server).GetRepositoryInfo(
                    requestedRepository.Name);
            }
            catch (Exception)
            {
                throw new IncorrectSelectorException(
                    "INCORRECT_SELECTOR_PARAM_REP_SERVER_CANNOT_BE_REACHED",
                    ResolveServer.ToDisplayString(requestedRepository.Server),
                    GetSelectorRepositoryForDisplay.FromSelectorName(requestedRepSel.name));
            }
        }

        /// <summary>
        /// Each instance has its own spec generator; GetRepositorySpec and GetSelectorRepSpec both
        /// use it to build specs from repository names.
        /// </summary>
        SpecGenerator mSpecGenerator = new SpecGenerator();

        static readonly Codice.LogWrapper.ILog log =
            Codice.LogWrapper.LogManager.GetLogger("SelectorHandler");

        static readonly Codice.LogWrapper.ILog mUpdatePerf =
            Codice.LogWrapper.LogManager.GetLogger("UpdatePerf");

        /// <summary>
        /// Holds the instance that Get creates.
        /// </summary>
        static SelectorHandler mInstance = null;
    }
}
