/*
 * Produces the text shown for an xlink: its spec, then, only for a writable xlink with expansion
 * rules, a localized header and one line per rule. Each rule line pairs a branch in the parent
 * repository with a branch in the xlinked repository. Branch names are resolved through the
 * injected resolver, and the localized header and suffix are loaded on first use and kept for the
 * life of the instance.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Client.Commands.Xlinks;

namespace Codice.Client.Common.Xlinks
{
    public class HumanReadableXlinkDataGenerator
    {
        public HumanReadableXlinkDataGenerator(IBranchResolver brResolver)
        {
            mBrResolver = brResolver;
        }

        public string GetXlinkData(RepositorySpec parentRepSpec, Xlink xlink)
        {
            if (xlink == null)
                return null;

            // Read-only xlinks and writable xlinks without rules get only the spec line, with no
            // header.
            if (!xlink.Writable || xlink.ExpansionRules == null
                || xlink.ExpansionRules.Count == 0)
                return GetXlinkspec(xlink);

            string xlinkData = GetXlinkspec(xlink) + System.Environment.NewLine
                + GetExpansionRulesHeader();

            // The target repository spec is resolved once and reused for every rule's target
            // branch.
            RepositorySpec targetRepSpec = XlinkResolver.Get().GetValidRepositorySpec(xlink, parentRepSpec);

            // Example line: "br:main@parentRepo -> br:main/task@xlinkRepo", followed by the
            // user-defined suffix when the rule has that flag.
            foreach (ExpansionRule rule in xlink.ExpansionRules)
                xlinkData += System.Environment.NewLine + GetRuleData(parentRepSpec, targetRepSpec, rule);

            return xlinkData;
        }

        string GetExpansionRulesHeader()
        {
            if (mExpansionRulesHeader == null)
                mExpansionRulesHeader = ClientCommonLocalization.GetString(
                    ClientCommonLocalization.Name.ExpansionRulesHeader);

            return mExpansionRulesHeader;
        }

        /// <summary>
        /// A ClientXlink uses its compact client spec; any other Xlink uses the full GUID-based
        /// spec from XlinkSpecGenerator.
        /// </summary>
        string GetXlinkspec(Xlink xlink)
        {
            ClientXlink clientXlink = xlink as ClientXlink;

            return clientXlink == null ? XlinkSpecGenerator.GetSpec(xlink) :
                                         clientXlink.GetClientSpec();
        }

        string GetRuleData(
            RepositorySpec parentRepSpec,
            RepositorySpec targetRepSpec,
            ExpansionRule rule)
        {
            string parentBranchSpec = GetBranchSpec(parentRepSpec, rule.Branch);
            string xlinkBranchSpec = GetBranchSpec(targetRepSpec, rule.TargetBranch);
            string userDefinedSuffix = GetUserDefinedSuffix(rule);

            return string.Format("{0} -> {1}{2}",
                    parentBranchSpec, xlinkBranchSpec, userDefinedSuffix);
        }

        /// <summary>
        /// When the repository is not found, the line falls back to the branch GUID in place of the
        /// name. Any other CmException is rethrown.
        /// </summary>
        string GetBranchSpec(RepositorySpec repSpec, System.Guid brGuid)
        {
            BranchInfo brInfo;

            try
            {
                brInfo = mBrResolver.GetBranchInfo(repSpec, brGuid);
            }
            catch (CmException ex)
            {
                // it can happen if the expansion rule refers to a repo
                // that does not exist anymore (deleted) !!
                if (ex.KeyMessage == "REP_NOT_FOUND")
                    brInfo = null;
                else
                    throw;
            }

            return string.Format("br:{0}@{1}",
                brInfo == null ? brGuid.ToString() : brInfo.Name,
                repSpec.ToDisplayString());
        }

        /// <summary>
        /// Returns an empty string for rules that are not user-defined, so the format leaves
        /// nothing after the target branch.
        /// </summary>
        string GetUserDefinedSuffix(ExpansionRule rule)
        {
            if (!rule.bIsUserDefined)
                return string.Empty;

            if (mUserDefinedSuffix == null)
                mUserDefinedSuffix = ClientCommonLocalization.GetString(
                    ClientCommonLocalization.Name.UserDefinedExpansionRuleSuffix);

            return mUserDefinedSuffix;
        }

        IBranchResolver mBrResolver;

        string mUserDefinedSuffix;
        string mExpansionRulesHeader;
    }
}
