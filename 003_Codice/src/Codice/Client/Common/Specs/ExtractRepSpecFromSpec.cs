/*
 * Pulls the repository part out of an object spec: the text after the first '@' is parsed as a
 * repository spec, and a spec with no '@' yields the caller's default.
 */
using Codice.CM.Common;
using Codice.Client.Common.Specs.Generators;

namespace Codice.Client.Common.Specs
{
    internal static class ExtractRepSpecFromSpec
    {
        internal static RepositorySpec Extract(
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            // Only the first '@' splits, so 'br:/main@repo@server:8087' passes 'repo@server:8087'
            // on to the parser.
            int pos = spec.IndexOf("@");

            if (pos < 0)
                return defaultRepSpec;

            string repSpecToParse = spec.Substring(pos + 1);

            return RepositorySpecGenerator.Parse(
                false,
                repSpecToParse,
                defaultServer,
                unityOrgResolver);
        }
    }
}
