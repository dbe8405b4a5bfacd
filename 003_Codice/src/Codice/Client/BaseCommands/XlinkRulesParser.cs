/*
 * Parses xlink expansion rule specs, each a source branch followed by -br:/ and a target branch.
 * Each branch is resolved to its GUID in its own repository: the source in the parent repository,
 * the target in the xlink's target repository. Any spec that does not split into exactly two
 * branches, names a branch in another repository or cannot be resolved throws, so either every
 * rule is returned or none.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands
{
    public class XlinkRulesParser
    {
        public IList<ExpansionRule> GetExpansionRules(IList<string> rulesSpecs,
            RepositorySpec parentRepSpec, RepositorySpec targetRepSpec,
            bool bAreUserDefined, IUnityOrgResolver unityOrgResolver)
        {
            // Null or empty input returns null rather than an empty list; the callers in
            // XLinkCmdImpl check for this before parsing.
            if (rulesSpecs == null || rulesSpecs.Count == 0)
                return null;

            IList<ExpansionRule> rules = new List<ExpansionRule>(rulesSpecs.Count);

            foreach (string ruleSpec in rulesSpecs)
            {
                string[] strBranches = GetBranches(ruleSpec);

                if (strBranches == null)
                    throw new CmClientException("INVALID_EXPANSION_RULE", ruleSpec);

                ExpansionRule rule = new ExpansionRule();
                rule.bIsUserDefined = bAreUserDefined;

                rule.Branch = GetBranchGuid(strBranches[0], parentRepSpec, ruleSpec,
                    unityOrgResolver);

                rule.TargetBranch = GetBranchGuid(strBranches[1], targetRepSpec, ruleSpec,
                    unityOrgResolver);

                rules.Add(rule);
            }

            return rules;
        }

        /// <summary>
        /// Splits at the first occurrence of the marker, and the target part keeps the marker minus
        /// its leading dash. Example: "/main-br:/main/fix" gives "/main" and "br:/main/fix". Null
        /// is returned when there is no marker or a second marker appears in the remainder.
        /// </summary>
        string[] GetBranches(string ruleSpec)
        {
            string[] branches = new string[2];

            int iTargetBranchStart = ruleSpec.IndexOf(TARGET_BR_PREFIX);

            if (iTargetBranchStart < 0)
                return null;

            branches[0] = ruleSpec.Substring(0, iTargetBranchStart);
            branches[1] = ruleSpec.Substring(iTargetBranchStart + 1);

            if (branches[1].IndexOf(TARGET_BR_PREFIX) == -1)
                return branches;

            return null;
        }

        /// <summary>
        /// A branch spec without its own repository is taken to be in the expected one, and a spec
        /// naming a different repository is rejected before resolution.
        /// </summary>
        Guid GetBranchGuid(string br, RepositorySpec repSpec,
            string ruleSpec, IUnityOrgResolver unityOrgResolver)
        {
            BranchSpec brSpec = GetSpecGenerator().
                GenBranchSpec(true, br, unityOrgResolver);

            if (brSpec == null)
                throw new CmClientException("INVALID_EXPANSION_RULE",
                    ruleSpec);

            if (brSpec.repSpec == null)
                brSpec.repSpec = repSpec;

            if (!brSpec.repSpec.Equals(repSpec))
                throw new CmClientException("INVALID_EXPANSION_RULE_REP_NOT_MATCH",
                    ruleSpec, br, repSpec.ToDisplayString(), brSpec.repSpec.ToDisplayString());

            BranchInfo branchInfo = GetSpecResolver().ResolveBranchSpec(brSpec);

            if (branchInfo == null)
                throw new CmException("BR_NOT_FOUND", string.Format("{0}@{1}",
                    br, brSpec.repSpec.ToDisplayString()));

            return branchInfo.GUID;
        }

        /// <summary>
        /// The generator and the resolver are each created on first use and reused by this parser
        /// instance.
        /// </summary>
        SpecGenerator GetSpecGenerator()
        {
            if (mSpecGenerator == null)
                mSpecGenerator = new SpecGenerator();

            return mSpecGenerator;
        }

        SpecResolver GetSpecResolver()
        {
            if (mSpecResolver == null)
                mSpecResolver = new SpecResolver();

            return mSpecResolver;
        }

        const string TARGET_BR_PREFIX = "-br:/";

        SpecGenerator mSpecGenerator;
        SpecResolver mSpecResolver;
    }
}
