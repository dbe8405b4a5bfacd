/*
 * Decides which branch of an xlinked repository a writable xlink should use while work happens on
 * a branch of the parent repository, and creates that branch when expansion is allowed. Branch
 * lookup, changeset lookup, branch creation and rule saving all go through the nested interfaces,
 * so the logic runs against whatever implementations the caller passes in. An expansion rule that
 * maps the parent branch to a target branch is tried first. Failing that, the branch of the
 * xlinked changeset is reused, a branch expanded earlier is found, or a new child branch is
 * created and a rule recorded for it. When expansion is not allowed, no branch is created, no rule
 * is saved, and null may be returned.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.Common.Xlinks
{
    public static class XlinkBranchExpander
    {
        /// <summary>
        /// ByName expects the full slash-separated name that GetTargetBranchName builds, not a
        /// short name.
        /// </summary>
        public interface IGetBranchInfo
        {
            BranchInfo ByGuid(RepId repId, Guid branchGuid);
            BranchInfo ById(RepId repId, long branchId);
            BranchInfo ByName(RepId repId, string fullBranchName);
        }

        public interface IGetChangesetInfo
        {
            ChangesetInfo GetChangesetById(RepId repId, long changesetId);
            ChangesetInfo GetParentChangesetForBranch(RepId repId, long branchId);
        }

        public interface ICreateBranch
        {
            BranchInfo Create(BranchInfo branchInfo);
        }

        public interface IExpansionRulesUpdater
        {
            void UpdateExpansionRule(string xlinkCmPath, ExpansionRule newRule);
        }

        /// <summary>
        /// Returns null for a missing or read-only xlink, or when no usable branch exists and
        /// expansion is not allowed. rootBrInfo supplies the short name and the comment for any new
        /// branch, and parentRepBrInfo is the branch that expansion rules are keyed on.
        /// </summary>
        public static BranchInfo GetXlinkExpansionBranchInfo(
            RepositoryInfo xlinkRepInfo,
            string xlinkCmPath,
            Xlink xlink,
            long changesetId,
            BranchInfo rootBrInfo,
            BranchInfo parentRepBrInfo,
            bool bAllowBranchExpansion,
            IExpansionRulesUpdater rulesUpdater,
            IGetBranchInfo getBranchInfo,
            ICreateBranch createBranch,
            IGetChangesetInfo getChangesetInfo)
        {
            if (!IsValidXlinkExpansion(xlink))
                return null;

            ExpansionRule rule = GetExpansionRule(xlink, parentRepBrInfo);

            if (rule != null)
            {
                // A user-defined rule found while expansion is allowed is saved again with
                // bIsUserDefined cleared. The flag is cleared on the result of Clone, and that
                // result is what goes to the updater.
                if (rule.bIsUserDefined & bAllowBranchExpansion)
                {
                    rule = rule.Clone();
                    rule.bIsUserDefined = false;
                    UpdateExpansionRule(rule, xlinkCmPath, rulesUpdater);
                }
                // With expansion allowed, a rule that points to a branch which cannot be found
                // raises BR_NOT_FOUND; otherwise null can come back.
                return GetBranchInfo(
                    xlinkRepInfo,
                    rule.TargetBranch,
                    bAllowBranchExpansion,
                    getBranchInfo);
            }

            // The short name for a new branch is the last segment of the root branch name, so
            // "/main/feature" gives "feature".
            BranchInfo expandedBranchInfo = ExpandBranchInfo(
                xlinkRepInfo.Id,
                xlink,
                changesetId,
                GetBranchName(rootBrInfo.Name),
                rootBrInfo.Comment,
                bAllowBranchExpansion,
                getBranchInfo, createBranch,
                getChangesetInfo);

            if (expandedBranchInfo == null)
                return null;

            if (bAllowBranchExpansion)
            {
                // Records the mapping from the parent branch to the branch just found or created,
                // if an updater was given.
                rule = new ExpansionRule();
                rule.Branch = parentRepBrInfo.GUID;
                rule.TargetBranch = expandedBranchInfo.GUID;
                UpdateExpansionRule(rule, xlinkCmPath, rulesUpdater);
            }

            return expandedBranchInfo;
        }

        static ExpansionRule GetExpansionRule(Xlink xlink, BranchInfo parentRepBranchInfo)
        {
            if (xlink.ExpansionRules == null)
                return null;

            foreach (ExpansionRule rule in xlink.ExpansionRules)
            {
                if (rule.Branch == parentRepBranchInfo.GUID)
                    return rule;
            }

            return null;
        }

        static BranchInfo ExpandBranchInfo(
            RepId xlinkRepId,
            Xlink xlink,
            long changesetId,
            string brShortName,
            string brComment,
            bool bAllowBranchExpansion,
            IGetBranchInfo getBranchInfo,
            ICreateBranch createBranch,
            IGetChangesetInfo getChangesetInfo)
        {
            // The branch that holds the xlinked changeset is the starting point, and the assert
            // covers a changeset whose branch cannot be loaded.
            ChangesetInfo csetInfo = getChangesetInfo.GetChangesetById(
                xlinkRepId, changesetId);

            BranchInfo loadedBranch = getBranchInfo.ById(xlinkRepId, csetInfo.BranchId);

            CmAssert.AssertIsNotNull(loadedBranch, String.Format(
                "Failed to locate branch for changeset {0} on repository {1}",
                changesetId, xlink.RepSpec.ToDisplayString()));

            // check if desired branch is valid
            if (IsValidBranchForXlink(xlink, loadedBranch, brShortName))
                return loadedBranch;

            // Example: a changeset on "/main" with short name "feature" targets "/main/feature".
            string targetBranchName = GetTargetBranchName(loadedBranch, brShortName);

            // see if target already exists
            BranchInfo targetLoadedBranch = getBranchInfo.ByName(xlinkRepId, targetBranchName);

            // An existing target branch counts as this xlink's expansion only if its parent
            // changeset equals the xlinked changeset, so a same-named branch started elsewhere is
            // not reused.
            if (targetLoadedBranch != null &&
                IsAlreadyExpandedBranch(xlinkRepId, targetLoadedBranch, changesetId, getChangesetInfo))
            {
                return targetLoadedBranch;
            }

            // Past this point a branch would be created, so without permission the caller gets
            // null.
            if (!bAllowBranchExpansion)
                return null;

            // When the target name is taken by an unrelated branch, a numbered short name is
            // searched for instead.
            if (targetLoadedBranch != null)
                brShortName = GetValidName(xlinkRepId, loadedBranch, brShortName, getBranchInfo);

            // The new branch is a child of the changeset's branch and starts at the xlinked
            // changeset, and whatever Create returns is the result.
            BranchInfo newBr = new BranchInfo();
            newBr.ParentBranch = loadedBranch.Id;
            newBr.Name = brShortName;
            newBr.Changeset = changesetId;
            newBr.Comment = brComment;
            newBr.RepId = xlinkRepId;

            return createBranch.Create(newBr);
        }

        /// <summary>
        /// Only writable xlinks are expanded; any other xlink makes the whole call return null.
        /// </summary>
        static bool IsValidXlinkExpansion(Xlink xlink)
        {
            return xlink != null
                && xlink.Writable;
        }

        /// <summary>
        /// The changeset's own branch is reused only when the xlink has no expansion rules and the
        /// branch's last segment equals the wanted short name, for example "/main/feature" against
        /// "feature".
        /// </summary>
        static bool IsValidBranchForXlink(Xlink xlink, BranchInfo targetLoadedBranch, string brShortName)
        {
            // expansion rules mean expanding is required, so no branch is valid
            if (xlink.ExpansionRules != null && xlink.ExpansionRules.Count > 0)
                return false;

            return GetBranchName(targetLoadedBranch.Name) == brShortName;
        }

        /// <summary>
        /// A branch with no parent changeset is not treated as an expansion.
        /// </summary>
        static bool IsAlreadyExpandedBranch(
            RepId repId, BranchInfo brInfo, long loadedCset, IGetChangesetInfo getChangesetInfo)
        {
            ChangesetInfo csetInfo = getChangesetInfo.GetParentChangesetForBranch(
                repId, brInfo.Id);

            if (csetInfo == null)
                return false;

            return loadedCset == csetInfo.ChangesetId;
        }

        /// <summary>
        /// Tries suffixes from 0 upward until no branch with that name exists, and returns the
        /// short name, never the unsuffixed one. Example: if "/main/feature-0" exists and
        /// "/main/feature-1" does not, the result is "feature-1".
        /// </summary>
        static string GetValidName(
            RepId repId, BranchInfo loadedBranch, string brShortName, IGetBranchInfo getBranchInfo)
        {
            int suffix = 0;

            string validName = brShortName;

            string validatingSuffix = string.Empty;
            BranchInfo brInfo = null;

            do
            {
                validatingSuffix = validName + "-" + (suffix++).ToString();

                brInfo = getBranchInfo.ByName(
                    repId, GetTargetBranchName(loadedBranch, validatingSuffix));
            } while (brInfo != null);

            return validatingSuffix;
        }

        static string GetTargetBranchName(BranchInfo parent, string shortname)
        {
            return parent.Name + "/" + shortname;
        }

        static BranchInfo GetBranchInfo(
            RepositoryInfo repInfo,
            Guid br,
            bool bAllowBranchExpansion,
            IGetBranchInfo getBranchInfo)
        {
            BranchInfo brInfo = getBranchInfo.ByGuid(repInfo.Id, br);

            // A missing branch throws only when expansion is allowed; otherwise null goes back to
            // the caller.
            if (brInfo == null & bAllowBranchExpansion)
                throw new CmException("BR_NOT_FOUND", String.Format(
                    "{0}@{1}", br, repInfo.GetRepSpec().ToDisplayString()));

            return brInfo;
        }

        static void UpdateExpansionRule(ExpansionRule rule, string xlinkCmPath, IExpansionRulesUpdater rulesUpdater)
        {
            // A null updater makes saving rules optional; expansion still goes ahead without it.
            if (rulesUpdater == null)
                return;

            rulesUpdater.UpdateExpansionRule(xlinkCmPath, rule);
        }

        /// <summary>
        /// Returns the text after the last '/', or an empty string when there is no slash or the
        /// slash is the last character. For example, "/main/feature" gives "feature" and "main"
        /// gives an empty string.
        /// </summary>
        static string GetBranchName(string fullBranchName)
        {
            int index = fullBranchName.LastIndexOf("/");

            if (index == -1 || index + 1 == fullBranchName.Length)
                return String.Empty;

            return fullBranchName.Substring(index + 1);
        }
    }
}
