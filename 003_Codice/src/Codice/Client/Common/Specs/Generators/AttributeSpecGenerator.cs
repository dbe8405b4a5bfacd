/*
 * Parses attribute text such as "att:foo@rep:..." into an AttributeSpec. The repository comes from
 * the text or from the given defaults, and the name is read from the part after "att:".
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class AttributeSpecGenerator
    {
        //Example att:foo@rep:RepoTest@repserver:tcp:host:port -> parsed
        internal static AttributeSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            // With bForcePreffix false, a bare name gets "att:" prepended. With it true,
            // unprefixed text returns null, and null text always returns null.
            if (!SpecPreffixChecker.Check(
                    bForcePreffix, ATT_PREFFIX, ref spec))
                return null;

            AttributeSpec result = new AttributeSpec();

            result.repSpec = ExtractRepSpecFromSpec.Extract(
                spec, defaultRepSpec, defaultServer, unityOrgResolver);

            result.Name = ExtractSpecString.Extract(spec, ATT_PREFFIX);

            return result;
        }

        internal const string ATT_PREFFIX = "att:";
    }
}
