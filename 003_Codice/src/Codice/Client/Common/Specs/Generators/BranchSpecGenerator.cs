/*
 * Turns branch text into one of two results. When "brguid:" follows "br:", the result is a
 * BranchGuidSpec; otherwise it is a BranchNameSpec whose name always starts with "/". The
 * repository part is resolved first, so both result kinds share the same repSpec. GUID parsing
 * reuses ChangesetSpecGenerator.TryParseGuid.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class BranchSpecGenerator
    {
        //Example br:/main/branchName@rep:RepoTest@repserver:tcp:host:port -> parsed
        internal static BranchSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            if (!SpecPreffixChecker.Check(
                    bForcePreffix, BRANCH_PREFFIX, ref spec))
                return null;

            RepositorySpec repSpec = ExtractRepSpecFromSpec.Extract(
                spec, defaultRepSpec, defaultServer, unityOrgResolver);

            // Matches only when "brguid:" sits immediately after "br:", as in "br:brguid:<guid>".
            // A "brguid:" appearing later in the text does not count.
            if (spec.IndexOf(BRANCH_GUID_PREFFIX,
                    BRANCH_PREFFIX.Length) == BRANCH_PREFFIX.Length)
            {
                string brGuidSpec = ExtractSpecString.Extract(
                    spec, BRANCH_GUID_PREFFIX);

                System.Guid guid;
                if (!ChangesetSpecGenerator.TryParseGuid(brGuidSpec, out guid))
                    return null;

                return new BranchGuidSpec { repSpec = repSpec, brGuid = guid };
            }

            BranchNameSpec brNameSpec = new BranchNameSpec();

            brNameSpec.repSpec = repSpec;

            brNameSpec.brName = ExtractSpecString.Extract(
                spec, BRANCH_PREFFIX);

            if (brNameSpec.brName == null)
                return null;
            // Branch names are made rooted: "br:main" yields "/main", while "br:/main" is kept as
            // it is.
            if (!brNameSpec.brName.StartsWith("/"))
                brNameSpec.brName = "/" + brNameSpec.brName;

            return brNameSpec;
        }

        internal const string BRANCH_PREFFIX = "br:";
        internal const string BRANCH_GUID_PREFFIX = "brguid:";
    }
}
