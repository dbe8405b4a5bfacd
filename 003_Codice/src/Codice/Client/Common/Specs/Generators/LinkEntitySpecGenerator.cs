/*
 * Parses "lnk:" text naming a single link into a LinkEntitySpec. The repository is read from the
 * text or the defaults, and the name from after the prefix. Unlike LinkSpecGenerator, it does not
 * split the text on '#'.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class LinkEntitySpecGenerator
    {
        internal static LinkEntitySpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            if (!SpecPreffixChecker.Check(
                    bForcePreffix, LNK_PREFFIX, ref spec))
                return null;

            LinkEntitySpec result = new LinkEntitySpec();

            result.repSpec = ExtractRepSpecFromSpec.Extract(
                spec, defaultRepSpec, defaultServer, unityOrgResolver);

            result.lnkName = ExtractSpecString.Extract(spec, LNK_PREFFIX);

            return result;
        }

        internal const string LNK_PREFFIX = "lnk:";
    }
}
