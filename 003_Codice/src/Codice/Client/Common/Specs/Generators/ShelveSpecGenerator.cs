/*
 * Parses "sh:" text into a ShelveSpec holding a numeric shelve number and the repository from the
 * text or the defaults. Null or empty text gives null, as does non-numeric text, and so does
 * unprefixed text when the prefix is forced.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class ShelveSpecGenerator
    {
        //Example sh:300@rep:RepoTest@repserver:tcp:host:port -> parsed
        internal static ShelveSpec Gen(
            bool bForcePreffix,
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            if (spec == null || spec == "")
                return null;

            if (!SpecPreffixChecker.Check(
                    bForcePreffix, SH_PREFFIX, ref spec))
                return null;

            ShelveSpec retShelve = new ShelveSpec();

            retShelve.repSpec = ExtractRepSpecFromSpec.Extract(
                spec, defaultRepSpec, defaultServer, unityOrgResolver);

            string shNumber = ExtractSpecString.Extract(spec, SH_PREFFIX);

            if (shNumber == null)
                return null;

            // Only text that long.TryParse accepts is kept, so "sh:300" works and "sh:abc" returns
            // null.
            if (!long.TryParse(shNumber, out retShelve.shNumber))
                return null;

            return retShelve;
        }

        internal const string SH_PREFFIX = "sh:";
    }
}
