/*
 * Contract for reading, setting and switching a workspace's selector and for deriving targets from
 * it: changeset id, repository info or spec, and branch. Several queries come in pairs, one taking
 * a WorkspaceInfo and one taking an already built WorkspaceSelector. The pairs let a caller that
 * holds a selector query it without the workspace. Content lookups return a TreeContent for a cm
 * path, driven by SelectorFlags.
 */
using Codice.CM.Common;
using Codice.CM.Common.Selectors;

namespace Codice.Client.Commands
{
    public interface ISelectorHandler
    {
        /// <summary>
        /// Takes selector text and returns the resulting WorkspaceSelector object.
        /// </summary>
        WorkspaceSelector SetSelector(WorkspaceInfo wkInfo, string selectorText);
        WorkspaceSelector GetSelector(WorkspaceInfo wkInfo, bool bEquivalent);

        WorkspaceSelector GetSelectorFromText(string selectorText, bool bEquiv);
        string GetSelectorText(WorkspaceInfo wkInfo);

        /// <summary>
        /// Switching takes an array of SwitchToSelectorEntry values and returns a string.
        /// </summary>
        string SwitchWorkspaceSelector(
            WorkspaceInfo wkInfo, SwitchToSelectorEntry[] entries);

        long GetTargetChangeset(WorkspaceInfo wkInfo);
        long GetTargetChangeset(WorkspaceSelector selector);

        RepositoryInfo GetTargetRepInfo(WorkspaceInfo wkInfo);
        RepositoryInfo GetTargetRepInfo(WorkspaceSelector selector);

        RepositorySpec GetTargetRepSpec(WorkspaceSelector selector);
        BranchInfo GetTargetBranchInfo(WorkspaceSelector selector);

        TreeContent GetSelectorContent(string selectorText,
            string cmPath, SelectorFlags flags);

        TreeContent GetWorkspaceSelectorContent(WorkspaceInfo wkInfo,
            string cmPath, SelectorFlags flags);

        /// <summary>
        /// Cloaked-content queries take an ICloakedRulesLoader from the caller; the second overload
        /// also takes an explicit selector.
        /// </summary>
        TreeContent GetWorkspaceSelectorCloakedContent(WorkspaceInfo wkInfo,
            string cmPath,
            SelectorFlags flags,
            ICloakedRulesLoader cloakedRulesLoader);

        TreeContent GetWorkspaceSelectorCloakedContent(WorkspaceInfo wkInfo,
            WorkspaceSelector selector,
            string cmPath,
            SelectorFlags flags,
            ICloakedRulesLoader cloakedRulesLoader);

        RevisionInfo WkGetSelectorRevisionInfo(WorkspaceInfo wkInfo, string path);
        RepositoryInfo GetSelectorRepository(string repository);

        /// <summary>
        /// Receives both the previous and the new changeset ids for the given repository.
        /// </summary>
        void UpdateSelectorChangeset(WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            long previousChangeset,
            long newChangeset);

        RepositorySpec GetRepositorySpec(WorkspaceInfo wkInfo);
    }
}
