/*
 * Implements branch commands: create, rename, edit comment, delete, hide/unhide, branch history
 * and per-path branch lookup. Most commands turn a user branch spec into a BranchSpec, resolve its
 * repository and BranchInfo through SpecResolver, then call the server's branch handler. Rename
 * and delete also check whether the workspace's working branch is the affected branch or lies
 * under it. If so, they rewrite the workspace selector after the server call so the workspace
 * keeps pointing at a live branch. The nested BranchHistoryBuilder builds a branch's history from
 * its creation changeset, the merges that touch it, and the labels on the changesets involved.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.Client.Common.Locks;
using Codice.Client.Common.FsNodeReaders;
using Codice.CM.Common;
using Codice.CM.Common.Selectors;
using Codice.CM.Interfaces;
using Codice.CM.ConfigureHelper;

namespace Codice.Client.BaseCommands
{
    public class BranchCmdImpl : CmdImpl
    {
        public BranchCmdImpl(ICmdNotifier notifier) : base(notifier)
        {
        }

        /// <summary>
        /// Splits a full name such as "/main/task001" into the new branch's name and its parent,
        /// checks edition rules for top-level branches, resolves the parent id (-1 when there is no
        /// parent) and delegates to the id-based overload.
        /// </summary>
        public BranchInfo CreateBranch(RepositoryInfo repInfo, 
            string fullBranchName, long changeset, string comment)
        {
            string branchName;
            string parentBranch;

            CalculateBranchNameAndParent(fullBranchName, 
                out branchName, out parentBranch);

            // An empty parent means a top-level branch, which is gated by an edition capability.
            AssertCanCreateBranch(parentBranch);

            long parentBranchId = string.IsNullOrEmpty(parentBranch) ?
                -1 : SolveBranchId(repInfo, parentBranch);

            return CreateBranch(repInfo, branchName,
                string.IsNullOrEmpty(parentBranch) ? -1 : SolveBranchId(repInfo, parentBranch),
                changeset, comment);
        }


        /// <summary>
        /// Validates the name, fills a BranchInfo with the repository id, parent id, base changeset
        /// and comment, and sends it to the branch handler of the repository's server, which
        /// returns the created branch.
        /// </summary>
        public BranchInfo CreateBranch(
            RepositoryInfo repInfo, 
            string branchName, long parentBranchId, 
            long changeset, string comment)
        {
            CheckBranchName(branchName);

            BranchInfo branchInfo = new BranchInfo();

            branchInfo.RepId = repInfo.Id;
            branchInfo.Name = branchName;
            branchInfo.ParentBranch = parentBranchId;
            branchInfo.Changeset = changeset;
            branchInfo.Comment = comment;

            return CmConnection.Get().GetBranchHandler(
                repInfo.Server).CreateBranch(branchInfo);
        }

        /// <summary>
        /// Renames the branch given by branchSpec, which may point to a repository other than
        /// repInfo, and returns the branch as re-read from the server. If the workspace is working
        /// on that branch or one beneath it, the selector entries are rewritten to the new name.
        /// </summary>
        public BranchInfo RenameBranch(
            WorkspaceInfo wkInfo, RepositoryInfo repInfo,
            string branchSpec, string newName, IUnityOrgResolver unityOrgResolver)
        {
            CheckBranchName(newName);

            SpecGenerator generator = new SpecGenerator();
            BranchSpec branchSpecToRename = generator.GenBranchSpec(false, branchSpec, unityOrgResolver);

            // A null spec means the text could not be parsed as a branch spec.
            if (branchSpecToRename == null)
                throw new CmException(
                    "INCORRECT_BR_CLIENT_SPEC", branchSpec);

            SpecResolver resolver = new SpecResolver(
                repInfo);

            RepositoryInfo resRepInfo = resolver.GetRepInfo(
                branchSpecToRename.repSpec);

            if (resRepInfo == null)
                throw new CmException(
                    "NO_REP_FOR_CLIENT_SPEC",
                    branchSpec, "br:/main/task001@rep:default@localhost:8084");

            BranchInfo branchInfoToRename = (BranchInfo)
                resolver.GetObjectInfoFromSpec(
                    branchSpecToRename);

            if (branchInfoToRename == null)
                throw new CmException("BR_NOT_FOUND", branchSpec);

            // The full name before the rename is kept because the selector rewrite searches for
            // it.
            string previousName = branchInfoToRename.Name;

            IBranchHandler handler = CmConnection.Get().GetBranchHandler(
                resRepInfo.Server);

            // Evaluated before RenameBranch runs, while the working branch and the branch to
            // rename still share the old name.
            bool bNeedsToUpdateSelector = NeedsToUpdateSelector(
                wkInfo, branchInfoToRename.Name);

            handler.RenameBranch(resRepInfo.Id,
                branchInfoToRename.Id, newName);

            // Re-read after the rename so the caller gets the stored name rather than the
            // pre-rename object.
            branchInfoToRename =
                handler.GetBranchInfo(
                    resRepInfo.Id, branchInfoToRename.Id);

            if (!bNeedsToUpdateSelector)
                return branchInfoToRename;

            // Only the last segment changes: "/main/task001" renamed to "task002" gives
            // "/main/task002".
            string newFullName = GetRenamedFullBranchName(previousName, newName);

            UpdateSelectorBranch(wkInfo, repInfo, previousName, newFullName);

            return branchInfoToRename;
        }

        /// <summary>
        /// Resolves the branch spec the same way as RenameBranch and stores the new comment through
        /// UpdateObjectComment. The workspace selector is not touched.
        /// </summary>
        public void EditBranchComment(RepositoryInfo repInfo,
            string branchSpec, string newComment, IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator generator = new SpecGenerator();
            BranchSpec branchSpecToBeEdited = generator.GenBranchSpec(false, branchSpec, unityOrgResolver);

            if (branchSpecToBeEdited == null)
                throw new CmException(
                    "INCORRECT_BR_CLIENT_SPEC", branchSpec);

            SpecResolver resolver = new SpecResolver(repInfo);

            RepositoryInfo resRepInfo = resolver.GetRepInfo(branchSpecToBeEdited.repSpec);
            if (resRepInfo == null)
                throw new CmException(
                    "NO_REP_FOR_CLIENT_SPEC",
                    branchSpec, "br:/main/task001@rep:default@localhost:8084");

            BranchInfo branchInfoToRename = (BranchInfo)
                resolver.GetObjectInfoFromSpec(branchSpecToBeEdited);

            if (branchInfoToRename == null)
                throw new CmException("BR_NOT_FOUND", branchSpec);

            UpdateObjectComment.Update(resRepInfo, branchInfoToRename, newComment);
        }

        /// <summary>
        /// Deletes the branch given by branchSpec. When the workspace's working branch is that
        /// branch or a child of it, the selector is then moved to the deleted branch's parent at
        /// the changeset the branch was created from.
        /// </summary>
        public void DeleteBranch(
            WorkspaceInfo wkInfo, RepositoryInfo repInfo,
            string branchSpec, DeleteBranchOptions options,
            IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator generator = new SpecGenerator();
            BranchSpec branchSpecToDelete = generator.GenBranchSpec(false, branchSpec, unityOrgResolver);

            if (branchSpecToDelete == null)
                throw new CmException(
                    "INCORRECT_BR_CLIENT_SPEC",
                    branchSpec);

            SpecResolver resolver = new SpecResolver(repInfo);

            RepositoryInfo resRepInfo = resolver.GetRepInfo(branchSpecToDelete.repSpec);

            if (resRepInfo == null)
                throw new CmException(
                    "NO_REP_FOR_CLIENT_SPEC",
                    branchSpec, "br:/main/task001@rep:default@localhost:8084");

            BranchInfo branchInfoToDelete = (BranchInfo)
                resolver.GetObjectInfoFromSpec(branchSpecToDelete);

            if (branchInfoToDelete == null)
                throw new CmException("BR_NOT_FOUND", branchSpec);

            IBranchHandler handler = CmConnection.Get().GetBranchHandler(
                resRepInfo.Server);

            // The parent changeset is fetched before deletion, while the branch still exists. A
            // null result, including the case where no selector update is needed, makes the method
            // return right after the delete.
            ChangesetInfo csetToUpdate = NeedsToUpdateSelector(
                wkInfo, branchInfoToDelete.Name) ?
                CmConnection.Get().GetItemHandler(
                    resRepInfo.Server).GetParentChangesetForBranch(
                        resRepInfo.Id, branchInfoToDelete.BranchId) : null;

            handler.DeleteBranch(resRepInfo.Id, 
                branchInfoToDelete.BranchId, options);

            if (csetToUpdate == null)
                return;

            // Supplies the parent's name, which replaces the deleted branch's name in the selector
            // entries.
            BranchInfo parentBranchInfo = handler.GetBranchInfo(
                resRepInfo.Id, branchInfoToDelete.ParentBranchId);

            UpdateSelectorBranchToChangeset(
                wkInfo, repInfo, branchInfoToDelete.Name,
                parentBranchInfo.BranchName, 
                csetToUpdate.ChangesetId.ToString());
        }

        /// <summary>
        /// Every spec is resolved and grouped by repository before anything is hidden. A bad spec
        /// therefore throws before any server call, and each repository then gets one hide call
        /// with all its branch ids.
        /// </summary>
        public void HideBranches(
            RepositoryInfo repInfo,
            List<string> branchSpecs,
            IUnityOrgResolver unityOrgResolver)
        {
            Dictionary<RepositoryInfo, List<long>> branchIdsByRepSpec =
                GetBranchIdsByRepSpec(repInfo, branchSpecs, unityOrgResolver);

            foreach (KeyValuePair<RepositoryInfo, List<long>> branchIdsByRepInfo
                in branchIdsByRepSpec)
            {
                HideBranches(branchIdsByRepInfo.Key, branchIdsByRepInfo.Value);
            }
        }

        /// <summary>
        /// Mirror of HideBranches: resolves and groups all specs first, then sends one unhide call
        /// per repository.
        /// </summary>
        public void UnhideBranches(
            RepositoryInfo repInfo,
            List<string> branchSpecs,
            IUnityOrgResolver unityOrgResolver)
        {
            Dictionary<RepositoryInfo, List<long>> branchIdsByRepSpec =
                GetBranchIdsByRepSpec(repInfo, branchSpecs, unityOrgResolver);

            foreach (KeyValuePair<RepositoryInfo, List<long>> branchIdsByRepInfo
                in branchIdsByRepSpec)
            {
                UnhideBranches(branchIdsByRepInfo.Key, branchIdsByRepInfo.Value);
            }
        }

        /// <summary>
        /// Records a feature-use event for the repository, then asks its server to hide the given
        /// branch ids.
        /// </summary>
        public static void HideBranches(RepositoryInfo repInfo, List<long> brIds)
        {
            TrackFeatureUseEvent.For(repInfo.GetRepSpec(),
                "hide branch");

            CmConnection.Get().GetBranchHandler(
                repInfo.Server).HideBranches(repInfo.Id, brIds);
        }

        /// <summary>
        /// Records a feature-use event, then asks the repository's server to unhide the given
        /// branch ids.
        /// </summary>
        public static void UnhideBranches(RepositoryInfo repInfo, List<long> brIds)
        {
            TrackFeatureUseEvent.For(repInfo.GetRepSpec(),
                "unhide branch");

            CmConnection.Get().GetBranchHandler(
                repInfo.Server).UnhideBranches(repInfo.Id, brIds);
        }

        /// <summary>
        /// Both arguments must be non-null. The work is done by BranchHistoryBuilder, which throws
        /// if the branch has no parent changeset.
        /// </summary>
        public BranchHistory GetBranchHistory(RepositoryInfo repInfo, BranchInfo branchInfo)
        {
            CmAssert.AssertIsNotNull(branchInfo);
            CmAssert.AssertIsNotNull(repInfo);

            BranchHistoryBuilder builder = new BranchHistoryBuilder(branchInfo, repInfo);

            return builder.BuildBranchHistory();
        }

        /// <summary>
        /// Maps each workspace path to the branch of its loaded revision, plus that revision's
        /// repository id, name and server. A null or empty list gives an empty map. Paths with no
        /// workspace tree node are left out. A path listed twice makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        public Dictionary<string, MergeNeededBranchResult> GetMergeNeededBranches(WorkspaceInfo wkInfo, List<string> paths)
        {
            Dictionary<string, MergeNeededBranchResult> results = new Dictionary<string, MergeNeededBranchResult>();
            if (paths == null || paths.Count == 0)
                return results;

            IBaseCommands baseCommands = new BaseCommandsImpl();

            foreach(string path in paths)
            {
                WorkspaceTreeNode workspaceTreeNode = baseCommands.GetWorkspaceTreeNodeFromPath(wkInfo, path);
                if (workspaceTreeNode == null)
                    continue;

                BranchInfo branch = ResolveBranchInfo(workspaceTreeNode);

                MergeNeededBranchResult branchResult = new MergeNeededBranchResult();
                branchResult.Branch = branch;
                branchResult.RepId = workspaceTreeNode.RevInfo.RepId;
                branchResult.RepName = workspaceTreeNode.RepSpec.Name;
                branchResult.RepServer = workspaceTreeNode.RepSpec.Server;

                results.Add(path, branchResult);
            }

            return results;
        }

        /// <summary>
        /// True only when there is a workspace, it reports a working branch, and that working
        /// branch is brName or lies under it. For example, working branch "/main/task001/sub" and
        /// brName "/main/task001" gives true.
        /// </summary>
        static bool NeedsToUpdateSelector(WorkspaceInfo wkInfo, string brName)
        {
            if (wkInfo == null)
                return false;

            BranchInfo workingBranch = GetWorkingBranch(wkInfo);

            if (workingBranch == null)
                return false;

            return IsBranchInHierarchy(workingBranch.Name, brName);
        }

        /// <summary>
        /// Everything after the last "/" becomes the branch name, and everything before it becomes
        /// the parent. For example, "/main/task001" gives name "task001" and parent "/main".
        /// "/main" and "br:/main" both give name "main" and an empty parent. Input with no "/"
        /// makes Substring(0, -1) throw ArgumentOutOfRangeException.
        /// </summary>
        static void CalculateBranchNameAndParent(string input,
            out string brName, out string parentBr)
        {
            parentBr = string.Empty;

            int idx = input.LastIndexOf("/");

            brName = input.Substring(idx + 1);

            string parentPath = input.Substring(0, idx);
            if (!string.IsNullOrEmpty(parentPath) &&
                parentPath != "br:")
                parentBr = parentPath;
        }

        /// <summary>
        /// Does nothing when a parent is given. A branch without a parent is allowed only if the
        /// edition grants the MainBranches capability, otherwise it throws
        /// MAIN_BRANCHES_NOT_ALLOWED.
        /// </summary>
        static void AssertCanCreateBranch(string parentBranchName)
        {
            if (!string.IsNullOrEmpty(parentBranchName))
                return;

            if (EditionManager.Get().CheckCapability(
                EnumEditionCapabilities.MainBranches))
                return;

            throw new CmClientException("MAIN_BRANCHES_NOT_ALLOWED");
        }

        /// <summary>
        /// Parses the parent name as a branch spec without an org resolver and resolves it against
        /// repInfo. It throws if the spec cannot be parsed or if the resolver returns -1, meaning
        /// the branch does not exist.
        /// </summary>
        static long SolveBranchId(RepositoryInfo repInfo, string branchName)
        {
            SpecGenerator generator = new SpecGenerator();
            BranchSpec branchSpec = generator.GenBranchSpec(false, branchName, null);

            if (branchSpec == null)
                throw new CmClientException("INCORREC_BRSPEC", branchName);

            SpecResolver resolver = new SpecResolver(repInfo);

            long parentBranchId = resolver.GetObjectIdFromSpec(branchSpec);

            if (parentBranchId == -1)
                throw new CmClientException("MKBRANCH_PARENTNOTFOUND", branchName);

            return parentBranchId;
        }

        /// <summary>
        /// Rejects an empty name, a name longer than the database name field, and names that break
        /// the object-naming rules, in that order.
        /// </summary>
        static void CheckBranchName(string branchName)
        {
            ArgumentsCheck.CheckFieldEmpty(branchName, LocalizedField.GetBrNameField());
            ArgumentsCheck.CheckFieldSize(branchName, LocalizedField.GetBrNameField(),
                ArgumentsCheck.DB_SIZE_NAME_FIELD);
            ArgumentsCheck.CheckObjectName(branchName, LocalizedField.GetBrNameField());
        }

        /// <summary>
        /// Asks the server behind the node's repository spec for the branch that holds the node's
        /// revision.
        /// </summary>
        static BranchInfo ResolveBranchInfo(WorkspaceTreeNode wkNode)
        {
            return CmConnection.Get().GetBranchHandler(
                wkNode.RepSpec.Server).GetBranchInfo(
                    wkNode.RevInfo.RepId, wkNode.RevInfo.BranchId);
        }

        /// <summary>
        /// Looks up the branch the workspace at its client path is working on. TryGetWorkingBranch
        /// may return null, and NeedsToUpdateSelector treats that as no update.
        /// </summary>
        static BranchInfo GetWorkingBranch(WorkspaceInfo wkInfo)
        {
            IWorkspaceTreeHandler handler = CmConnection.Get().GetWorkspaceTreeHandler();
            return handler.TryGetWorkingBranch(wkInfo, wkInfo.ClientPath);
        }

        /// <summary>
        /// The substring test is a cheap rejection. BranchContains then compares whole path
        /// segments, so a plain substring match is not enough: "/main/task0010" does not contain
        /// "/main/task001".
        /// </summary>
        static bool IsBranchInHierarchy(string branchHierarchy, string branchToCheck)
        {
            if (!branchHierarchy.Contains(branchToCheck))
                return false;

            return BranchContains(branchHierarchy, branchToCheck);
        }

        /// <summary>
        /// Compares the names segment by segment over the first name's length. It returns true if
        /// the second name runs out first and every compared segment matched. For example,
        /// "/main/a/b" against "/main/a" splits into ["", "main", "a", "b"] and ["", "main", "a"],
        /// and index 3 is past the end of the second, so the result is true.
        /// </summary>
        static bool BranchContains(string parentBranch, string childBranch)
        {
            string[] parentParts = parentBranch.Split('/');
            string[] childParts = childBranch.Split('/');

            for (int i = 0; i < parentParts.Length; i++)
            {
                if (i >= childParts.Length)
                    return true;

                if (!parentParts[i].Equals(childParts[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps everything up to and including the last "/" and appends the new name.
        /// </summary>
        static string GetRenamedFullBranchName(string fullBranchName, string newName)
        {
            return fullBranchName.Substring(0, fullBranchName.LastIndexOf("/") + 1) + newName;
        }

        /// <summary>
        /// Rebuilds the selector entries of every repository selector whose name starts with
        /// repInfo.Name, replacing previousBranch with newBranch in each branch item. Items pinned
        /// to a changeset keep that changeset; the rest stay as plain branch entries. The switched
        /// selector is written back only if at least one entry was produced.
        /// </summary>
        static void UpdateSelectorBranch(WorkspaceInfo wkInfo, RepositoryInfo repInfo,
            string previousBranch, string newBranch)
        {
            ISelectorHandler selectorHandler = CmConnection.Get().GetSelectorHandler();

            WorkspaceSelector wkSelector = selectorHandler.GetSelector(wkInfo, false);
            List<SwitchToSelectorEntry> selectorEntries = new List<SwitchToSelectorEntry>();

            foreach (RepositorySelector selector in wkSelector.Selectors)
            {
                if (selector.items == null)
                    continue;

                // Items without a branch, such as label or changeset-only items, are skipped.
                if (!selector.name.StartsWith(repInfo.Name))
                    continue;

                foreach (ItemSelector item in selector.items)
                {
                    if (item.branch == null)
                        continue;

                    if (string.IsNullOrEmpty(item.branch.changeset))
                    {
                        // String.Replace changes every occurrence, so entries for child branches
                        // such as "/main/task001/sub" are renamed too.
                        selectorEntries.Add(new SwitchToBranchSelectorEntry(
                            repInfo, item.branch.name.Replace(previousBranch, newBranch)));

                        continue;
                    }

                    selectorEntries.Add(new SwitchToChangesetSelectorEntry(repInfo,
                        item.branch.name.Replace(previousBranch, newBranch), item.branch.changeset));
                }
            }

            if (selectorEntries.Count > 0)
            {
                string result = selectorHandler.SwitchWorkspaceSelector(wkInfo, selectorEntries.ToArray());
                selectorHandler.SetSelector(wkInfo, result);
            }
        }

        /// <summary>
        /// Like UpdateSelectorBranch, but every branch item of the matching repository selectors
        /// becomes a changeset entry. The deleted branch name is replaced by targetBranch, and any
        /// changeset the item already had is discarded in favour of targetChangeset.
        /// </summary>
        static void UpdateSelectorBranchToChangeset(
            WorkspaceInfo wkInfo, RepositoryInfo repInfo,
            string previousBranch, string targetBranch, string targetChangeset)
        {
            ISelectorHandler selectorHandler = CmConnection.Get().GetSelectorHandler();

            WorkspaceSelector wkSelector = selectorHandler.GetSelector(wkInfo, false);
            List<SwitchToSelectorEntry> selectorEntries = new List<SwitchToSelectorEntry>();

            foreach (RepositorySelector selector in wkSelector.Selectors)
            {
                if (selector.items == null)
                    continue;

                if (!selector.name.StartsWith(repInfo.Name))
                    continue;

                foreach (ItemSelector item in selector.items)
                {
                    if (item.branch == null)
                        continue;

                    selectorEntries.Add(new SwitchToChangesetSelectorEntry(repInfo,
                        item.branch.name.Replace(previousBranch, targetBranch), targetChangeset));
                }
            }

            // Nothing to switch, so the stored selector is left unchanged.
            if (selectorEntries.Count == 0)
                return;

            string result = selectorHandler.SwitchWorkspaceSelector(wkInfo, selectorEntries.ToArray());
            selectorHandler.SetSelector(wkInfo, result);
        }

        /// <summary>
        /// Turns each spec into a branch id and groups the ids by the repository the spec resolves
        /// to, using one shared generator and resolver rooted at repInfo. It throws on the first
        /// spec that cannot be parsed, whose repository cannot be found, or whose branch does not
        /// exist.
        /// </summary>
        static Dictionary<RepositoryInfo, List<long>> GetBranchIdsByRepSpec(
            RepositoryInfo repInfo,
            List<string> branchSpecs,
            IUnityOrgResolver unityOrgResolver
            )
        {
            Dictionary<RepositoryInfo, List<long>> res =
                new Dictionary<RepositoryInfo, List<long>>();

            SpecGenerator generator = new SpecGenerator();
            SpecResolver resolver = new SpecResolver(
                repInfo);

            foreach (string branchSpec in branchSpecs)
            {
                BranchSpec brSpec = generator.GenBranchSpec(
                    false, branchSpec, unityOrgResolver);

                if (brSpec == null)
                    throw new CmException(
                        "INCORRECT_BR_CLIENT_SPEC", branchSpec);

                RepositoryInfo resRepInfo = resolver.GetRepInfo(brSpec.repSpec);

                if (resRepInfo == null)
                    throw new CmException(
                        "NO_REP_FOR_CLIENT_SPEC",
                        branchSpec, "br:/main/task001@rep:default@localhost:8084");

                BranchInfo branchInfo = (BranchInfo)
                    resolver.GetObjectInfoFromSpec(brSpec);

                if (branchInfo == null)
                    throw new CmException("BR_NOT_FOUND", branchSpec);

                List<long> brIds;

                // Lazily creates the id list the first time a repository key appears, so ids for
                // the same repository accumulate in one list.
                if (!res.TryGetValue(resRepInfo, out brIds))
                {
                    brIds = new List<long>();
                    res.Add(resRepInfo, brIds);
                }

                brIds.Add(branchInfo.Id);
            }

            return res;
        }

        /// <summary>
        /// Builds a BranchHistory for one branch. It contains the creation changeset, one entry per
        /// merge whose source or destination is on the branch, and the labels on any changeset
        /// appearing in those entries, all sorted by date at the end.
        /// </summary>
        class BranchHistoryBuilder
        {
            readonly BranchInfo mBranchInfo;
            readonly RepositoryInfo mRepInfo;

            internal BranchHistoryBuilder(BranchInfo branchInfo, RepositoryInfo repInfo)
            {
                mBranchInfo = branchInfo;
                mRepInfo = repInfo;
            }

            /// <summary>
            /// The order matters: merges must fill involvedChangesets before labels are matched
            /// against it. Sorting runs last, after every entry has been added.
            /// </summary>
            internal BranchHistory BuildBranchHistory()
            {
                BranchHistory history = new BranchHistory(mBranchInfo);

                ChangesetInfo parentChangeset = CmConnection.Get().GetItemHandler(
                    mRepInfo.Server).GetParentChangesetForBranch(mRepInfo.Id, mBranchInfo.Id);

                // Without a parent changeset there is no creation point, so the history cannot be
                // built and a client exception names the branch and repository.
                if (parentChangeset == null)
                    throw new CmClientException("CANT_GET_BRANCH_HISTORY_NO_PARENT",
                        string.Format("br:{0}@{1}", mBranchInfo.BranchName, mRepInfo.GetRepSpec().ToDisplayString()));

                BranchHistoryEntry creationPoint = new BranchHistoryEntry(
                    parentChangeset, BranchHistoryEntryType.Creation);

                history.AddCreationPoint(creationPoint);

                // Keyed by changeset id. It collects every changeset shown in the history so that
                // only those receive labels.
                Dictionary<long, ChangesetInfo> involvedChangesets = new Dictionary<long, ChangesetInfo>();
                involvedChangesets[creationPoint.Source.ChangesetId] = creationPoint.Source;

                CalculateMergesHistory(history, involvedChangesets, parentChangeset);
                BuildLabeledChangesets(history, involvedChangesets);

                history.SortByDate();

                return history;
            }

            /// <summary>
            /// Adds an entry for each merge that classifies into a history entry, and records its
            /// source, destination and optional base changesets as involved. creationPoint is the
            /// changeset the branch was created from, used to spot rebases from the parent branch.
            /// </summary>
            void CalculateMergesHistory(BranchHistory history, Dictionary<long, ChangesetInfo> involvedChangesets,
                ChangesetInfo creationPoint)
            {
                IList mergesHistory = GetMergesHistory();
                if (mergesHistory == null)
                    return;

                foreach (MergeLinkRealizationInfo merge in mergesHistory)
                {
                    MergeHistoryEntry mergeEntry = GetMergeHistoryEntry(
                        merge, creationPoint);

                    if (mergeEntry == null)
                        continue;

                    history.AddHistoryEntry(mergeEntry);

                    involvedChangesets[mergeEntry.Source.ChangesetId] = mergeEntry.Source;
                    involvedChangesets[mergeEntry.Destination.ChangesetId] = mergeEntry.Destination;

                    if (mergeEntry.BaseChangeset != null)
                        involvedChangesets[mergeEntry.BaseChangeset.ChangesetId] = mergeEntry.BaseChangeset;
                }
            }

            /// <summary>
            /// Runs a find query for merges whose source or destination branch is this branch,
            /// adding a "br:" prefix when the name lacks one. It returns the first result list, or
            /// null when the query returns nothing or only an empty list.
            /// </summary>
            IList GetMergesHistory()
            {
                string brName = mBranchInfo.BranchName;
                if (!brName.StartsWith("br:"))
                    brName = "br:" + brName;

                string findQuery = string.Format(
                    "find merge where srcbranch='{0}' or dstbranch='{0}'", brName);

                FindQueryCmdImpl baseCmd = new FindQueryCmdImpl();
                QueryResult queryResult = baseCmd.FindQuery(mRepInfo, findQuery, null);

                if (queryResult == null || queryResult.Result.Length == 0 ||
                    queryResult.Result[0].Count == 0)
                {
                    return null;
                }

                return queryResult.Result[0];
            }

            /// <summary>
            /// Merges whose source or destination is not a ChangesetInfo are skipped by returning
            /// null. A source on this branch means MergeTo. A source on the branch this one was
            /// created from means RebaseFrom. Any other source means MergeFrom.
            /// </summary>
            MergeHistoryEntry GetMergeHistoryEntry(MergeLinkRealizationInfo merge,
                ChangesetInfo creationPoint)
            {
                ChangesetInfo srcCset = merge.SourceObject as ChangesetInfo;
                ChangesetInfo dstCset = merge.DestinationObject as ChangesetInfo;
                ChangesetInfo baseCset = merge.BaseObject as ChangesetInfo;

                if (srcCset == null || dstCset == null)
                    return null;

                if (mBranchInfo.Id == srcCset.BranchId)
                {
                    return BuildMergeEntry(srcCset, dstCset, baseCset,
                        merge.LinkName, BranchHistoryEntryType.MergeTo);
                }

                if (creationPoint.BranchId == srcCset.BranchId)
                {
                    return BuildMergeEntry(srcCset, dstCset, baseCset,
                        merge.LinkName, BranchHistoryEntryType.RebaseFrom);
                }

                return BuildMergeEntry(srcCset, dstCset, baseCset,
                    merge.LinkName, BranchHistoryEntryType.MergeFrom);
            }

            MergeHistoryEntry BuildMergeEntry(
                ChangesetInfo srcCset, ChangesetInfo dstCset, ChangesetInfo baseCset,
                string mergeType, BranchHistoryEntryType entryType)
            {
                return new MergeHistoryEntry(
                    srcCset, dstCset, baseCset,
                    GetHumanReadableMergeType(mergeType), entryType);
            }

            /// <summary>
            /// Maps the known merge link names to display text. Any other name is returned
            /// unchanged.
            /// </summary>
            string GetHumanReadableMergeType(string mergeType)
            {
                if (mergeType == "cherrypick")
                    return "Cherry pick";

                if (mergeType == "intervalcherrypick")
                    return "Interval cherry pick";

                if (mergeType == "cherrypicksubtractive")
                    return "Subtractive merge";

                if (mergeType == "intervalcherrypicksubtractive")
                    return "Interval subtractive merge";

                if (mergeType == "merge")
                    return "Merge";

                return mergeType;
            }

            /// <summary>
            /// Loads every label in the repository and attaches to the history those whose
            /// changeset id is in involvedChangesets. A null label list adds nothing.
            /// </summary>
            void BuildLabeledChangesets(BranchHistory history, Dictionary<long, ChangesetInfo> involvedChangesets)
            {
                MarkerInfo[] markerList = CmConnection.Get().GetMarkerHandler(
                        mRepInfo.Server).GetMarkerList(mRepInfo.Id);

                if (markerList == null)
                    return;

                foreach (MarkerInfo marker in markerList)
                {
                    if (!involvedChangesets.ContainsKey(marker.Changeset))
                    {
                        continue;
                    }

                    history.AddLabelToChangeset(involvedChangesets[marker.Changeset], marker);
                }
            }
        }
    }
}
